/*
 * Enumerations naming the base theme, accent preset and background style choices that
 * ThemeSettings stores, each with explicit numeric values.
 */
namespace GalteVex.V2.Theming
{
    public enum BaseTheme
    {
        System = 0,
        Light = 1,
        Dark = 2
    }

    public enum AccentPreset
    {
        Blue = 0,
        Green = 1,
        Red = 2,
        Orange = 3,
        Custom = 99
    }

    public enum BackgroundStyle
    {
        Gradient = 0,
        GradientSoft = 1,
        GradientDarker = 2,
        Bubble = 3,
        Flat = 4,
        None = 5
    }
}
