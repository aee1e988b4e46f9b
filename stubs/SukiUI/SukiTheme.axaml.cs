// Stand-in for SukiUI.SukiTheme: the app adds it to its styles; the theme service switches the base variant and
// the colour theme through it.
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using SukiUI.Enums;
using SukiUI.Models;

namespace SukiUI;

public partial class SukiTheme : Styles
{
    private static readonly Dictionary<SukiColor, SukiColorTheme> s_builtIn = new()
    {
        [SukiColor.Orange] = new("Orange", Color.Parse("#E36C1C"), Color.Parse("#1C93E3")),
        [SukiColor.Red] = new("Red", Color.Parse("#D03A3A"), Color.Parse("#3AD0D0")),
        [SukiColor.Green] = new("Green", Color.Parse("#2E9E5B"), Color.Parse("#9E2E71")),
        [SukiColor.Blue] = new("Blue", Color.Parse("#2D6CDF"), Color.Parse("#DFA02D")),
    };

    private readonly Dictionary<string, SukiColorTheme> _colorThemes =
        s_builtIn.Values.ToDictionary(t => t.DisplayName);

    public SukiTheme()
    {
        AvaloniaXamlLoader.Load(this);
        ChangeColorTheme(SukiColor.Orange);
    }

    /// <summary>The SukiTheme among the application's styles.</summary>
    public static SukiTheme GetInstance() =>
        Application.Current?.Styles.OfType<SukiTheme>().FirstOrDefault()
        ?? throw new InvalidOperationException("No SukiTheme is in the application styles.");

    public void ChangeBaseTheme(ThemeVariant variant)
    {
        if (Application.Current is { } app)
            app.RequestedThemeVariant = variant;
    }

    /// <summary>Registers a colour theme; a name already known throws.</summary>
    public void AddColorTheme(SukiColorTheme theme)
    {
        if (!_colorThemes.TryAdd(theme.DisplayName, theme))
            throw new InvalidOperationException($"A colour theme named '{theme.DisplayName}' is already registered.");
    }

    public void ChangeColorTheme(SukiColor color) => ChangeColorTheme(s_builtIn[color]);

    /// <summary>
    /// This stub sets only four brushes and raises no event. SukiUI's ChangeColorTheme also sets
    /// further primary and accent shades and raises OnColorThemeChanged.
    /// </summary>
    public void ChangeColorTheme(SukiColorTheme theme)
    {
        Resources["SukiPrimaryColor"] = new SolidColorBrush(theme.Primary);
        Resources["SukiPrimaryColor10"] = new SolidColorBrush(WithAlpha(theme.Primary, 0x1A));
        Resources["SukiPrimaryColor25"] = new SolidColorBrush(WithAlpha(theme.Primary, 0x40));
        Resources["SukiAccentColor"] = new SolidColorBrush(theme.Accent);
    }

    private static Color WithAlpha(Color c, byte alpha) => Color.FromArgb(alpha, c.R, c.G, c.B);
}
