using System.Globalization;
using Avalonia.Data.Converters;
using GalteVex.V2.Localization;

namespace GalteVex.V2.IssueTracking.Views;

/// <summary>Shows an issue status ("in_progress") as text; a status the string table lacks shows as sent.</summary>
public sealed class IssueStatusConverter : IValueConverter
{
    public static readonly IssueStatusConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string { Length: > 0 } status) return null;
        var key = "Issues.Status." + status;
        var text = Tr.Get(key);
        return text == key ? status : text;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
