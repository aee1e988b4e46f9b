/*
 * Converts an upgrade plan to display text: the localized description when the plan has a key and
 * a localization is active, otherwise the plan's own description. Values that are not plans are
 * shown through ToString.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Localization;

namespace GalteVex.V2.UI.Desktop.Views;

/// <summary>Shows an upgrade plan by its localized description, falling back to its own description.</summary>
public sealed class PlanDescriptionConverter : IValueConverter
{
    public static readonly PlanDescriptionConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not UpgradePlan plan)
            return value?.ToString();
        if (string.IsNullOrEmpty(plan.DescKey) || Tr.Current is not { } localization)
            return plan.Description;
        var localized = localization.Get(plan.DescKey);
        // A lookup that returns empty, or the key itself, counts as missing.
        return string.IsNullOrEmpty(localized) || localized == plan.DescKey ? plan.Description : localized;
    }

    /// <summary>
    /// One-way only; converting back throws.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
