using System.Globalization;
using Avalonia.Data.Converters;
using GalteVex.V2.Localization;

namespace GalteVex.V2.IssueTracking.Views;

/// <summary>Shows the localized text of a resource key held by a view model.</summary>
public sealed class LocalizationKeyConverter : IValueConverter
{
    public static readonly LocalizationKeyConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is string { Length: > 0 } key ? Tr.Get(key) : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
