using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using GalteVex.V2.Core.Updates;

namespace GalteVex.V2.UI.Desktop.Dialogs;

/// <summary>
/// Blocking dialog shown when the app launches into a mandatory update. The user cannot
/// dismiss it via the close button or Escape — they have to either run the platform
/// updater or exit the app.
///
/// On close of the dialog (only via the Exit button), the app shuts down so the user
/// can install the update on next launch.
/// </summary>
public partial class MandatoryUpdateDialog : Window
{
    private readonly IAppUpdateService? _service;
    private bool _allowClose;
    private bool _installing;

    /// <summary>Parameterless constructor used by the Avalonia designer.</summary>
    public MandatoryUpdateDialog()
    {
        AvaloniaXamlLoader.Load(this);
        Closing += OnClosing;
    }

    /// <summary>Constructor used at launch with the update service.</summary>
    public MandatoryUpdateDialog(IAppUpdateService service) : this()
    {
        _service = service;
    }

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (!_allowClose)
            e.Cancel = true;  // block until Exit is clicked
    }

    private async void UpdateClicked(object? sender, RoutedEventArgs e)
    {
        // Guards re-entry while an update is running, and does nothing when built by the
        // parameterless constructor, which leaves _service null.
        if (_installing || _service is null) return;
        _installing = true;
        SetError(null);

        var updateBtn = this.FindControl<Button>("UpdateButton");
        var exitBtn = this.FindControl<Button>("ExitButton");
        if (updateBtn != null) updateBtn.IsEnabled = false;
        if (exitBtn != null) exitBtn.IsEnabled = false;

        var progressPanel = this.FindControl<StackPanel>("ProgressPanel");
        if (progressPanel != null) progressPanel.IsVisible = true;
        var bar = this.FindControl<ProgressBar>("DownloadProgress");
        var status = this.FindControl<TextBlock>("StatusText");

        // Created on the UI thread, so each report is posted back there before it touches
        // controls.
        var progress = new Progress<double>(p =>
        {
            // Reports are treated as 0 to 1 and scaled to the bar's 0 to 100; 0.45 shows 45, and
            // 1.3 is clamped to 100.
            if (bar != null) bar.Value = Math.Clamp(p, 0, 1) * 100;
            if (status != null)
                status.Text = p >= 0.8 ? "Installing update…" : "Downloading update…";
        });

        bool started;
        try
        {
            started = await _service.DownloadAndInstallAsync(progress);
        }
        catch
        {
            started = false;
        }

        if (started)
        {
            // Update accepted; this process should now exit so the
            // installer or store can run.
            ShutdownApp();
            return;
        }

        // Update was rejected / cancelled / network failure — send the user back
        // to the prompt with an error so they can retry.
        _installing = false;
        if (progressPanel != null) progressPanel.IsVisible = false;
        if (updateBtn != null) updateBtn.IsEnabled = true;
        if (exitBtn != null) exitBtn.IsEnabled = true;
        SetError("The update couldn't be installed. Check your connection and try again, or open the Microsoft Store to update manually.");
    }

    private void ExitClicked(object? sender, RoutedEventArgs e)
    {
        ShutdownApp();
    }

    private void ShutdownApp()
    {
        // Must be set before Shutdown or Close, otherwise OnClosing cancels the close and the
        // window stays open.
        _allowClose = true;
        if (Avalonia.Application.Current?.ApplicationLifetime is
            Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.Shutdown();
        }
        else
        {
            // Without a classic desktop lifetime, only this dialog closes.
            Close();
        }
    }

    private void SetError(string? message)
    {
        var t = this.FindControl<TextBlock>("ErrorText");
        if (t is null) return;
        t.Text = message ?? string.Empty;
        t.IsVisible = !string.IsNullOrEmpty(message);
    }
}
