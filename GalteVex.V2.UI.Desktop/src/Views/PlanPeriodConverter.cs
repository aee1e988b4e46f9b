/*
 * Turns a plan period into billing text, matching case-insensitively and treating "annual" and
 * "yearly" alike. Non-strings and unknown periods are returned unchanged, not lowercased.
 */
using System.Globalization;
using Avalonia.Data.Converters;

namespace GalteVex.V2.UI.Desktop.Views;

/// <summary>Shows a plan period ("Monthly", "Annual", "Lifetime") as billing text; other values as given.</summary>
public sealed class PlanPeriodConverter : IValueConverter
{
    public static readonly PlanPeriodConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        (value as string)?.ToLowerInvariant() switch
        {
            "monthly" => "per month",
            "annual" or "yearly" => "per year",
            "lifetime" => "one-time purchase",
            _ => value,
        };

    /// <summary>
    /// One-way only; converting back throws.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
