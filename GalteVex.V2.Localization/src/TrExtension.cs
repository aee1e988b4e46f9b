using Avalonia;
using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace GalteVex.V2.Localization;

/// <summary>
/// Markup extension that binds to the <see cref="LocalizedString"/> for its
/// key. Each {l:Tr Key} produces a one-way binding whose path is "Value".
/// </summary>
public sealed class TrExtension : MarkupExtension
{
    /// <summary>
    /// The empty default makes ProvideValue throw when Key is left unset in markup.
    /// </summary>
    public string Key { get; set; } = "";

    public TrExtension() { }
    public TrExtension(string key) => Key = key;

    public string? Default { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        if (string.IsNullOrEmpty(Key))
        {
            throw new InvalidOperationException("{l:Tr ...} requires a Key.");
        }

        // The binding targets a shared LocalizedString for the key, so its Value can update when
        // the culture changes.
        var text = LocalizedString.GetOrCreate(Key, Default);

        return new Binding
        {
            Source = text,
            Path = nameof(LocalizedString.Value),
            Mode = BindingMode.OneWay,
        };
    }
}
