/*
 * Turns a boolean model status into a localized display label, one way only, through a shared
 * instance.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using GalteVex.V2.Localization;

namespace GalteVex.V2.UI.Desktop.Views;

/// <summary>Rendert ein bool lokalisiert als „Aktiv" / „Installiert".</summary>
public sealed class ModelStatusConverter : IValueConverter
{
    public static readonly ModelStatusConverter Instance = new();

    /// <summary>
    /// Only a boxed true gives the active text; false, null or any other value gives the installed
    /// text.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Tr.Get(value is true ? "Settings.Models.Active" : "Settings.Models.Installed");

    /// <summary>
    /// Edits on the target never flow back to the source.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}
