/*
 * One-way converter that slugs the bound value and puts the slug into the converter parameter's
 * format string. For example, value "Save As" with parameter "btn-{0}" gives "btn-save-as".
 */
using System.Globalization;
using Avalonia.Data.Converters;

namespace GalteVex.V2.AppUse.Desktop;

public sealed class AppUseKeyConverter : IValueConverter
{
    public static readonly AppUseKeyConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // With no usable format there is no key, so the result is null.
        if (parameter is not string format || string.IsNullOrEmpty(format))
        {
            return null;
        }
        var slug = AppUseSlug.Of(value?.ToString());
        return string.Format(CultureInfo.InvariantCulture, format, slug);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
