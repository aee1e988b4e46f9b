using System.Globalization;
using Avalonia.Controls;
using GalteVex.V2.Core.Settings;

namespace GalteVex.V2.UI.Desktop.Layout;

/// <summary>
/// Persists Avalonia <see cref="GridSplitter"/> / dock panel sizes across restarts as
/// <c>"value|unit"</c> (e.g. <c>300|Pixel</c>, <c>1.5|Star</c>). Auto (content-sized) columns
/// and rows are intentionally never saved — their width/height is content-driven, so restoring
/// it would be meaningless and would only risk clobbering a live star ration.
/// </summary>
public static class PanelLayoutPersistence
{
    /// <summary>
    /// Auto and non-positive lengths are dropped without touching the store, so any previously
    /// saved value for the key stays in place and will still be restored.
    /// </summary>
    private static void Write(IAppSettingsStore settings, string key, GridLength length)
    {
        if (length.IsAuto || length.Value <= 0)
        {
            return;
        }
        var unit = length.IsStar ? "Star" : "Pixel";
        // The SetAsync task is not awaited, so a failed save goes unobserved. "R" with the
        // invariant culture gives a round-trippable value with a '.' separator, e.g. 1.5 Star
        // becomes "1.5|Star" on every locale.
        settings.SetAsync(key, length.Value.ToString("R", CultureInfo.InvariantCulture) + "|" + unit);
    }

    private static GridLength? Read(IAppSettingsStore settings, string key)
    {
        var raw = settings.Get<string>(key, null);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        var parts = raw.Split('|');
        if (parts.Length != 2)
        {
            return null;
        }
        // Zero, negative, NaN and infinite values are rejected, so a corrupt entry leaves the XAML
        // default in place instead of collapsing or exploding the pane.
        if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            || value <= 0 || double.IsNaN(value) || double.IsInfinity(value))
        {
            return null;
        }
        // Unit names are matched case-sensitively and exactly as Write emits them; anything else,
        // including "Auto", counts as no saved value.
        return parts[1] switch
        {
            "Star" => new GridLength(value, GridUnitType.Star),
            "Pixel" => new GridLength(value, GridUnitType.Pixel),
            _ => null,
        };
    }

    /// <summary>
    /// Reads back widths persisted by <see cref="SaveColumns"/>. Call before the panes first
    /// lay out, so the splitter never visibly jumps from its initial star ration to the saved width.
    /// </summary>
    public static void RestoreColumns(Grid grid, IAppSettingsStore? settings, string keyPrefix, params int[] indexes)
    {
        if (grid is null || settings is null)
        {
            return;
        }
        foreach (var index in indexes)
        {
            if (index < 0 || index >= grid.ColumnDefinitions.Count)
            {
                continue;
            }
            // Out-of-range indexes are skipped, so a saved layout from a grid with more columns
            // cannot throw; a missing or bad entry leaves the current width untouched.
            if (Read(settings, $"{keyPrefix}.col{index}") is { } width)
            {
                grid.ColumnDefinitions[index].Width = width;
            }
        }
    }

    /// <summary>Row counterpart of <see cref="RestoreColumns"/>; same lifecycle.</summary>
    public static void RestoreRows(Grid grid, IAppSettingsStore? settings, string keyPrefix, params int[] indexes)
    {
        if (grid is null || settings is null)
        {
            return;
        }
        foreach (var index in indexes)
        {
            if (index < 0 || index >= grid.RowDefinitions.Count)
            {
                continue;
            }
            if (Read(settings, $"{keyPrefix}.row{index}") is { } height)
            {
                grid.RowDefinitions[index].Height = height;
            }
        }
    }

    /// <summary>
    /// Persists the given column indexes' widths under <c>keyPrefix.colN</c>. Indexes out of
    /// range are ignored; Auto or non-positive widths are skipped by <see cref="Write"/>.
    /// </summary>
    public static void SaveColumns(Grid grid, IAppSettingsStore? settings, string keyPrefix, params int[] indexes)
    {
        if (grid is null || settings is null)
        {
            return;
        }
        foreach (var index in indexes)
        {
            if (index < 0 || index >= grid.ColumnDefinitions.Count)
            {
                continue;
            }
            Write(settings, $"{keyPrefix}.col{index}", grid.ColumnDefinitions[index].Width);
        }
    }

    /// <summary>
    /// Row counterpart of SaveColumns: heights go under keyPrefix.rowN with the same skipping
    /// rules.
    /// </summary>
    public static void SaveRows(Grid grid, IAppSettingsStore? settings, string keyPrefix, params int[] indexes)
    {
        if (grid is null || settings is null)
        {
            return;
        }
        foreach (var index in indexes)
        {
            if (index < 0 || index >= grid.RowDefinitions.Count)
            {
                continue;
            }
            Write(settings, $"{keyPrefix}.row{index}", grid.RowDefinitions[index].Height);
        }
    }

    /// <summary>
    /// Reads a single persisted row height, for surfaces that shape their
    /// <see cref="RowDefinition"/>s in code rather than in advance XAML.
    /// </summary>
    public static GridLength? ReadRow(IAppSettingsStore? settings, string keyPrefix, int index)
    {
        // The index is not range-checked here, since the caller decides which row it belongs to.
        return settings is null ? null : Read(settings, $"{keyPrefix}.row{index}");
    }

    /// <summary>
    /// Reads a persisted boolean flag, or <c>null</c> when no settings store is available or
    /// nothing has been saved yet.
    /// </summary>
    public static bool? ReadFlag(IAppSettingsStore? settings, string key)
    {
        return settings is null ? null : settings.Get<bool?>(key, null);
    }

    /// <summary>
    /// Fire-and-forget: the save is not awaited, and nothing happens without a store.
    /// </summary>
    public static void WriteFlag(IAppSettingsStore? settings, string key, bool value)
    {
        settings?.SetAsync(key, value);
    }
}
