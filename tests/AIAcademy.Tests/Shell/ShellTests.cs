using Avalonia;
using AIAcademy.Tests.AppServices;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Academy.UI.Desktop.Views;
using GalteVex.V2.Core.Notifications;
using GalteVex.V2.Home.ViewModels;
using GalteVex.V2.IssueTracking.ViewModels;
using GalteVex.V2.IssueTracking.Views;
using GalteVex.V2.Registration;
using GalteVex.V2.Theming;
using GalteVex.V2.Training.Views;
using GalteVex.V2.UI.Desktop.Dialogs;
using GalteVex.V2.UI.Desktop.Shell;
using GalteVex.V2.UI.Desktop.ViewModels;
using GalteVex.V2.UI.Desktop.Views;
using GalteVex.V2.UI.Dialogs;
using Microsoft.Extensions.DependencyInjection;
using SukiUI.Controls;
using SukiUI.Toasts;
using StandIn.Servers;

namespace AIAcademy.Tests.Shell;

/// <summary>
/// The shell window, its pages, toasts, overlays and dialogs, through the services as the app composes them
/// behind the Labs gate (up to ComposeShellPages), with the outside servers stood in.
/// </summary>
public sealed class ShellTests
{
    /// <summary>
    /// Composes the app over a fresh temp root, passes the Labs gate, shows the shell window and
    /// drains the UI queue so the first page is loaded before any assertion. The caller owns the
    /// returned provider and disposes it.
    /// </summary>
    private static async Task<(ServiceProvider Sp, DesktopShellWindow Window, DesktopBrowserHost Host, ShellViewModel Shell)> OpenWindowAsync(Uri? standIns = null)
    {
        // Tests that need the outside servers pass their address; the rest get a fixed loopback
        // address.
        var sp = AppComposition.Compose(AppComposition.Configuration(standIns ?? new Uri("http://127.0.0.1:9/")), AppComposition.TempRoot());
        var shell = await AppComposition.AfterGateAsync(sp);
        var window = new DesktopShellWindow(shell);
        window.Show();
        // Show only queues layout and bindings. RunJobs runs them so that FindControl and the page
        // content are ready.
        Dispatcher.UIThread.RunJobs();
        // The window's content must be the DesktopBrowserHost, or the cast throws.
        return (sp, window, (DesktopBrowserHost)window.Content!, shell);
    }

    /// <summary>
    /// Only the OverlayLayer panel is searched, so controls on the page underneath never match.
    /// </summary>
    private static IEnumerable<T> InOverlays<T>(DesktopBrowserHost host) where T : Visual =>
        host.FindControl<Panel>("OverlayLayer")!.GetVisualDescendants().OfType<T>();

    [AvaloniaFact]
    public async Task The_window_lists_the_feature_pages_in_module_order_and_navigates_between_them()
    {
        var (sp, window, host, shell) = await OpenWindowAsync();
        using var _ = sp;
        var menu = host.FindControl<ListBox>("Menu")!;
        var page = host.FindControl<ContentControl>("PageHost")!;

        // The Labs missions (Order -100) come before the Academy (1) and Help (1000), though registered after them.
        Assert.Equal(["home", "labs-missions", "academy", "help", "settings"], menu.Items.Cast<ShellPage>().Select(p => p.Id));
        Assert.IsType<AcademyView>(page.Content);
        // The title is "<page> — AI Academy — Labs Preview" and follows the active page.
        Assert.Equal("Academy — AI Academy — Labs Preview", window.Title);

        // Selecting a menu item navigates. RunJobs lets the page host pick up the new content.
        menu.SelectedItem = shell.Pages.Single(p => p.Id == "help");
        Dispatcher.UIThread.RunJobs();
        Assert.IsType<TrainingView>(page.Content);
        Assert.Equal("Help — AI Academy — Labs Preview", window.Title);

        // An id with no page leaves the active page as it was.
        shell.NavigateTo("credits");
        Assert.Equal("help", shell.ActivePage!.Id);

        // Page ids match regardless of case, so "SETTINGS" reaches "settings", and the menu
        // selection follows the navigation.
        shell.NavigateTo("SETTINGS");
        Dispatcher.UIThread.RunJobs();
        Assert.Same(shell.ActivePage, menu.SelectedItem);
        Assert.IsType<SettingsView>(page.Content);
    }

    [AvaloniaFact]
    public async Task Notifications_show_as_toasts_and_the_UI_scale_from_Settings_scales_the_page()
    {
        var (sp, _, host, shell) = await OpenWindowAsync();
        using var __ = sp;

        sp.GetRequiredService<INotificationService>().Notify("Saved", "All good");
        await sp.GetRequiredService<IThemeService>().ApplyAsync(new ThemeSettings { UiScale = 1.5 });
        // The toast and the scale arrive through posted work. The delay and RunJobs let both land
        // before the checks.
        await Task.Delay(100);
        Dispatcher.UIThread.RunJobs();

        var toasts = host.GetVisualDescendants().OfType<SukiToastHost>().Single();
        Assert.Equal(["Saved"], toasts.Items.Cast<SukiToast>().Select(t => t.Title));
        Assert.Equal(1.5, shell.UiScale);
        // The scale is applied as a ScaleTransform on ScaledPage, so a UiScale of 1.5 becomes
        // ScaleX 1.5.
        Assert.Equal(1.5, Assert.IsType<ScaleTransform>(host.FindControl<LayoutTransformControl>("ScaledPage")!.LayoutTransform).ScaleX);
    }

    [AvaloniaFact]
    public async Task The_upgrade_dialog_opens_for_a_locked_feature_and_Free_Pro_leads_an_unregistered_user_to_registration()
    {
        var (sp, window, _, shell) = await OpenWindowAsync();
        using var __ = sp;
        string? highlighted = null;
        shell.HighlightSettingsSection += (_, e) => highlighted = e.Section;

        // Not awaited yet: the dialog is owned by the window and completes only when a card is
        // clicked.
        var upgraded = sp.GetRequiredService<IUpgradeDialogOpener>().OpenForFeatureAsync(window, "Voice chat is a Pro feature.");
        Dispatcher.UIThread.RunJobs();
        var dialog = Assert.IsType<UpgradeDialog>(Assert.Single(window.OwnedWindows));
        Assert.Equal("Voice chat is a Pro feature.", dialog.FindControl<TextBlock>("LockedModelText")!.Text);
        // No plans are offered here, so NoPlansText is visible.
        Assert.True(dialog.FindControl<TextBlock>("NoPlansText")!.IsVisible);

        // For an unregistered user, Free Pro resolves the dialog to false, moves to settings and
        // raises HighlightSettingsSection with "registration". The tier stays Free.
        AppComposition.Click(dialog.FindControl<Border>("FreeProCard")!.GetVisualDescendants().OfType<Button>().Single());

        Assert.False(await upgraded);
        Assert.Equal(("settings", "registration"), (shell.ActivePage!.Id, highlighted));
        Assert.Equal(LicenseTier.Free, sp.GetRequiredService<ILicenseService>().Tier);
    }

    [AvaloniaFact]
    public async Task The_licence_key_dialog_refuses_an_empty_key_and_cancel_enters_none()
    {
        var (sp, _, host, shell) = await OpenWindowAsync();
        using var __ = sp;
        shell.NavigateTo("settings");
        Dispatcher.UIThread.RunJobs();

        // The command's task stays pending while the key overlay is open.
        var entering = sp.GetRequiredService<SettingsViewModel>().EnterLicenseKeyCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        var buttons = InOverlays<Button>(host).ToList();
        // Apply with an empty key shows the message and keeps the overlay open. The buttons
        // captured earlier are reused for Cancel.
        AppComposition.Click(buttons.Single(b => Equals(b.Content, "Apply")));

        Assert.Contains(InOverlays<TextBlock>(host), t => t.Text == "Enter a license key to continue.");
        Assert.False(entering.IsCompleted);

        AppComposition.Click(buttons.Single(b => Equals(b.Content, "Cancel")));
        await entering;
        Assert.Empty(InOverlays<Button>(host));
        // Cancel applies no key: no toast appears and the tier stays Free.
        Assert.Empty(((SukiToastManager)shell.ToastManager).Toasts);
        Assert.Equal(LicenseTier.Free, sp.GetRequiredService<ILicenseService>().Tier);
    }

    [AvaloniaFact]
    public async Task Escape_closes_the_top_overlay_and_the_confirmation_counts_as_declined()
    {
        var (sp, _, host, _) = await OpenWindowAsync();
        using var __ = sp;

        var confirmed = ConfirmDialog.ShowAsync(host, "Delete your registration data?", "Delete");
        Dispatcher.UIThread.RunJobs();
        Assert.True(host.FindControl<Panel>("OverlayLayer")!.IsVisible);

        // Escape on the host closes the topmost overlay. A confirmation closed this way resolves
        // to false, as if declined, and the layer hides once it is empty.
        host.RaiseEvent(new Avalonia.Input.KeyEventArgs { RoutedEvent = Avalonia.Input.InputElement.KeyDownEvent, Key = Avalonia.Input.Key.Escape });

        Assert.False(await confirmed);
        Assert.False(host.FindControl<Panel>("OverlayLayer")!.IsVisible);
    }

    [AvaloniaFact]
    public async Task A_Labs_prefill_opens_in_the_issue_report_and_the_unread_count_follows_the_issue_service()
    {
        // The issue service needs a reachable server, so this test starts its own.
        var (server, standIns) = await StandInServers.StartAsync();
        await using var _ = server;
        var (sp, _, host, shell) = await OpenWindowAsync(standIns);
        using var __ = sp;
        // Registration is bootstrapped first; after that issue tracking is available with 0
        // unread.
        await sp.GetRequiredService<IRegistrationService>().BootstrapIfNeededAsync();
        Assert.Equal((true, 0), (shell.IsIssueTrackingAvailable, shell.UnreadIssueCount));

        // The shell holds the prefill until the next report opens.
        shell.PrefillNextIssueReport(new("[Labs mission m1] ", "Mission: m1", new() { ["mission_id"] = "m1" }));
        var opening = shell.OpenIssueReportAsync!();
        Dispatcher.UIThread.RunJobs();
        var report = Assert.IsType<IssueReportViewModel>(InOverlays<IssueReportView>(host).Single().DataContext);
        Assert.Equal(("[Labs mission m1] ", "Mission: m1", """{"mission_id":"m1"}"""), (report.Title, report.Description, report.ClientContextJson));
        // Taking the prefill consumes it. The report already took it on opening, so a second take
        // gets null.
        Assert.Null(shell.TakeIssueReportPrefill());

        // Submitting closes the report, which completes the opening task. The new issue then
        // counts as 1 unread.
        await report.SubmitCommand.ExecuteAsync(null);
        await opening;
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(1, shell.UnreadIssueCount);
    }
}
