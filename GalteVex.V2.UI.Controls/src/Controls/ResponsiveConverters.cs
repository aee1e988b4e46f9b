using System.Globalization;
using Avalonia.Data.Converters;

namespace GalteVex.V2.UI.Controls;

/// <summary>
/// Converters over a measured width (e.g. <c>#Root.Bounds.Width</c>); the ConverterParameter is
/// the breakpoint or margin in pixels.
/// </summary>
public static class ResponsiveConverters
{
    /// <summary>True when the width is at least the parameter.</summary>
    public static readonly IValueConverter WideAtLeast =
        new FuncValueConverter<double, object?, bool>((width, p) => width >= Pixels(p));

    /// <summary>True when the width is below the parameter.</summary>
    public static readonly IValueConverter NarrowBelow =
        new FuncValueConverter<double, object?, bool>((width, p) => width < Pixels(p));

    /// <summary>
    /// The width less the parameter, or infinity while no width has been measured yet, for use
    /// as a MaxWidth cap.
    /// </summary>
    public static readonly IValueConverter AvailableWidthOrInfinity =
        new FuncValueConverter<double, object?, double>((width, p) =>
            width > 0 ? Math.Max(0, width - Pixels(p)) : double.PositiveInfinity);

    private static double Pixels(object? parameter) => parameter switch
    {
        double d => d,
        int i => i,
        string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) => d,
        _ => 0,
    };
}
