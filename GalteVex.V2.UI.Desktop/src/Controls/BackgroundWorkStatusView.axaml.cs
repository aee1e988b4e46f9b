using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Styling;

namespace GalteVex.V2.UI.Desktop.Controls;

/// <summary>
/// Status-bar indicator for the app's background work, with pause/resume/stop
/// controls and a popup listing the analysis queue.
/// </summary>
public partial class BackgroundWorkStatusView : UserControl
{
    public BackgroundWorkStatusView()
    {
        InitializeComponent();
    }

    private void OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Does nothing until a view model is bound.
        if (DataContext is BackgroundWorkStatusViewModel vm)
            vm.ToggleDetailsCommand.Execute(null);
    }

    private void OnDetailsOpened(object? sender, EventArgs e)
    {
        // Popups render in their own window, which doesn't follow the app's
        // theme variant; the ThemeVariantScope re-applies the current one.
        var scope = this.FindControl<ThemeVariantScope>("DetailScope");
        // With no current Application, this falls back to Default rather than assigning a null
        // variant.
        if (scope is not null)
            scope.RequestedThemeVariant = Application.Current?.ActualThemeVariant ?? ThemeVariant.Default;
    }

    /// <summary>
    /// Activating a queue row navigates to its item.
    /// </summary>
    private void OnQueueItemPressed(object? sender, PointerPressedEventArgs e)
    {
        // The sender is the item template's row Grid, whose DataContext is the WorkItemRow;
        // presses with any other context are ignored.
        if (DataContext is BackgroundWorkStatusViewModel vm
            && (sender as Control)?.DataContext is WorkItemRow row)
        {
            vm.ActivateItem(row);
        }
    }
}
