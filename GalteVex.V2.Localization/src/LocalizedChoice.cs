namespace GalteVex.V2.Localization;

/// <summary>
/// Small DTO for a dropdown choice where the stored value is a stable enum
/// string ("CLOCK" / "POLL") but the displayed label should be localized
/// ("Pendule" / "Sondage"). ItemsControl renders <see cref="DisplayProxy"/>
/// while the stored value stays available via <see cref="Value"/>.
/// </summary>
public sealed class LocalizedChoice
{
    public string Value { get; }
    public LocalizedString DisplayProxy { get; }

    public LocalizedChoice(string value, string resourceKey, string? fallback = null)
    {
        Value = value;
        // When no fallback is given, the stored value itself is the text shown for a missing
        // resource.
        DisplayProxy = LocalizedString.GetOrCreate(resourceKey, fallback ?? value);
    }

    /// <summary>For ItemsControls that use ToString() rather than a converter.</summary>
    public override string ToString() => DisplayProxy.Value;
}
