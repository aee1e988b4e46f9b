/*
 * Turns a bound UpgradePlan into its shown name: the translation for NameKey, or DisplayName when
 * the key is empty, has no usable translation, or the lookup throws. Any other value is shown as
 * its ToString text, and null stays null.
 */
using Avalonia.Data.Converters;
using System;
using System.Globalization;
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Localization;

namespace GalteVex.V2.UI.Desktop.Views;

/// <summary>
/// Shows an upgrade plan by its localized name, falling back to its display name.
/// </summary>
public sealed class PlanNameConverter : IValueConverter
{
    /// <summary>
    /// One shared instance, since the converter keeps no state.
    /// </summary>
    public static readonly PlanNameConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not UpgradePlan plan)
        {
            return value?.ToString();
        }

        if (string.IsNullOrEmpty(plan.NameKey))
        {
            return plan.DisplayName;
        }

        try
        {
            var localized = Tr.Get(plan.NameKey);
            // A lookup that hands back the key itself counts as untranslated, so a key "Plan.Pro"
            // with no entry shows DisplayName rather than "Plan.Pro".
            return string.IsNullOrEmpty(localized) || localized == plan.NameKey
                ? plan.DisplayName
                : localized;
        }
        catch
        {
            return plan.DisplayName;
        }
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
