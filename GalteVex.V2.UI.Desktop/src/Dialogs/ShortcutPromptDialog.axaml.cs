using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Interactivity;
using GalteVex.V2.Core.Shortcuts;

namespace GalteVex.V2.UI.Desktop.Dialogs;

/// <summary>
/// App-installed shortcut prompt. DialogResult=null
/// means the user declined; otherwise the dialog returns a populated
/// ShortcutInstallRequest with the checkbox state.
/// </summary>
public partial class ShortcutPromptDialog : Window
{
    public ShortcutPromptDialog()
    {
        InitializeComponent();
    }

    /// <summary>Constructs the dialog with checkbox visibility driven by
    /// the resolved <see cref="ShortcutSupportFlags"/>. The default ctor
    /// keeps the designer happy.</summary>
    public ShortcutPromptDialog(ShortcutSupportFlags supports, string appDisplayName)
        : this()
    {
        // Show only the checkboxes the platform supports. Hidden checkboxes
        // contribute false to the install request via AllowClicked.
        var pinTaskbar = this.FindControl<CheckBox>("PinTaskbarCheck");
        var pinStart = this.FindControl<CheckBox>("PinStartCheck");
        var desktop = this.FindControl<CheckBox>("DesktopCheck");
        var autostart = this.FindControl<CheckBox>("AutoStartCheck");
        // Only visibility changes here; checked state keeps its XAML default, which is why
        // AllowClicked re-tests IsVisible.
        if (pinTaskbar is not null) pinTaskbar.IsVisible = supports.PinToTaskbar;
        if (pinStart is not null) pinStart.IsVisible = supports.PinToStart;
        if (desktop is not null) desktop.IsVisible = supports.CreateDesktopShortcut;
        if (autostart is not null) autostart.IsVisible = supports.AutoStartOnLogin;

        var headline = this.FindControl<TextBlock>("HeadlineText");
        if (headline is not null) headline.Text = appDisplayName;
        var body = this.FindControl<TextBlock>("BodyText");
        if (body is not null)
            body.Text = appDisplayName + " has been installed. Launch it from the Start menu, Windows taskbar, or your Desktop.";
    }

    private void AllowClicked(object? sender, RoutedEventArgs e)
    {
        var pinTaskbar = this.FindControl<CheckBox>("PinTaskbarCheck");
        var pinStart = this.FindControl<CheckBox>("PinStartCheck");
        var desktop = this.FindControl<CheckBox>("DesktopCheck");
        var autostart = this.FindControl<CheckBox>("AutoStartCheck");

        // Checking IsVisible matters because the taskbar and Start boxes are checked by default in
        // XAML. A hidden box stays checked, so without this test an unsupported option would still
        // be requested. A control that isn't found yields false.
        var request = new ShortcutInstallRequest
        {
            PinToTaskbar = pinTaskbar is { IsVisible: true, IsChecked: true },
            PinToStart = pinStart is { IsVisible: true, IsChecked: true },
            CreateDesktopShortcut = desktop is { IsVisible: true, IsChecked: true },
            AutoStartOnLogin = autostart is { IsVisible: true, IsChecked: true },
        };
        Close(request);
    }

    private void DeclineClicked(object? sender, RoutedEventArgs e)
    {
        // A null result is the decline signal. Allow always returns a request, even with every
        // option false.
        Close(null);
    }
}
