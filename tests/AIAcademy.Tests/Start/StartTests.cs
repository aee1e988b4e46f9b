/*
 * Drives the composed AI Academy app headlessly through its Labs start-up gate and into the shell
 * behind it. The first two tests check the status window. With no servers started, start-up lands
 * in LabsStatusWindow with retry, page and exit buttons, while an Expired status built by hand
 * hides retry. The later tests use BehindTheGateAsync, which starts StandInServers, composes the
 * app over a fresh temp root and passes the gate. They then check the shell's pages, a mission
 * checkbox that persists to settings, the issue-report prefill, and what accepting or declining
 * the terms does to settings and telemetry consent.
 */
using AIAcademy.App;
using AIAcademy.Tests.AppServices;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using GalteVex.V2.Core.Settings;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Core.Telemetry;
using GalteVex.V2.Labs;
using GalteVex.V2.UI.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using StandIn.Servers;

namespace AIAcademy.Tests.Start;

public sealed class StartTests
{
    /// <summary>
    /// Searches the whole logical tree for the button whose Content equals the text; Single throws
    /// on none or several, so each lookup also asserts that the label is unique.
    /// </summary>
    private static Button ButtonIn(ILogical root, string content) =>
        root.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, content));

    /// <summary>
    /// Hands the server back to the caller, who must keep it alive while the shell is used and
    /// dispose it together with the provider.
    /// </summary>
    private static async Task<(ServiceProvider Sp, ShellViewModel Shell, string Root, IAsyncDisposable Server)> BehindTheGateAsync()
    {
        var (server, standIns) = await StandInServers.StartAsync();
        var root = AppComposition.TempRoot();
        // Configuration points the app at the servers' base address, and root is kept so a test
        // can reopen the settings stored under it.
        var sp = AppComposition.Compose(AppComposition.Configuration(standIns), root);
        return (sp, await AppComposition.AfterGateAsync(sp), root, server);
    }

    [AvaloniaFact]
    public void The_start_shows_the_Labs_status_window_because_trusted_time_cannot_be_verified()
    {
        // Set before the app is constructed, so the storage created during its composition lands
        // in a fresh temp directory.
        SharedStorage.DefaultRootOverride = AppComposition.TempRoot();
        var app = new AIAcademyApp();
        app.Initialize();
        var desktop = new ClassicDesktopStyleApplicationLifetime();
        app.ApplicationLifetime = desktop;

        // No servers are started in this test, so the gate reports VerificationRequired and
        // MainWindow becomes the status window instead of the shell.
        app.OnFrameworkInitializationCompleted();

        var window = Assert.IsType<LabsStatusWindow>(desktop.MainWindow);
        Assert.Equal("AI Academy Labs could not be verified", window.Title);
        Assert.Equal(LabsReleaseVerdict.VerificationRequired, app.Services!.GetRequiredService<ILabsReleaseGate>().StartupStatus!.Verdict);
        Assert.True(ButtonIn(window, "Retry verification").IsVisible);
        Assert.True(ButtonIn(window, "Open AI Academy Labs page").IsVisible);
        Assert.True(ButtonIn(window, "Exit").IsVisible);
        ((IDisposable)app.Services).Dispose();
    }

    [AvaloniaFact]
    public void An_expired_status_offers_no_retry()
    {
        // Builds an Expired status directly, using the release's own expiry time, so the window is
        // tested without running the gate.
        var expired = new LabsReleaseStatus(LabsReleaseVerdict.Expired, DateTimeOffset.UtcNow, AIAcademyLabsRelease.Options.ExpiresUtc, "This Labs build has expired.");

        // The retry callback throws, so building the window and reading its buttons must not
        // invoke it.
        var window = new LabsStatusWindow(expired, () => throw new InvalidOperationException("no retry when expired"));

        Assert.Equal("AI Academy Labs has expired", window.Title);
        Assert.False(ButtonIn(window, "Retry verification").IsVisible);
        Assert.True(ButtonIn(window, "Open AI Academy Labs page").IsVisible);
    }

    [AvaloniaFact]
    public async Task Behind_the_gate_the_shell_has_its_pages_and_the_Labs_missions_are_recorded_and_reported()
    {
        var (sp, shell, root, server) = await BehindTheGateAsync();
        await using var _ = server;
        // Subset only requires these ids to be among the pages, so extra pages do not fail the
        // check; the shell opens on academy.
        Assert.Subset(shell.Pages.Select(p => p.Id).ToHashSet(), new HashSet<string> { "home", "academy", "help", "labs-missions", "settings" });
        Assert.Equal("academy", shell.ActivePage!.Id);

        shell.NavigateTo("labs-missions");
        var page = shell.ActivePage!.Content!;
        // Takes the first checkbox on the missions page; the settings key checked below shows
        // which mission it marks.
        var check = page.GetLogicalDescendants().OfType<CheckBox>().First();
        check.IsChecked = true;
        // The progress line follows once the setting is saved.
        Assert.True(await AppComposition.EventuallyAsync(() => Task.FromResult(
            page.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text?.StartsWith("1 of 5 missions marked complete") == true))));
        // Reads the value back through a separate store over the same root rather than through the
        // app's own instance.
        Assert.True(new JsonAppSettingsStore(new SharedStorage(root), AIAcademyComposition.AppId).Get<bool>("Labs.Mission.0.1.0-labs.5.learner-profile"));

        ShellViewModel.IssueReportPrefill? opened = null;
        // Swaps in an opener that captures the pending prefill instead of opening a report.
        shell.OpenIssueReportAsync = () => { opened = shell.TakeIssueReportPrefill(); return Task.CompletedTask; };
        // ElementAt(2) picks the third matching button in tree order, which the asserts below show
        // belongs to the teacher mission.
        AppComposition.Click(page.GetLogicalDescendants().OfType<Button>().Where(b => Equals(b.Content, "Report what happened")).ElementAt(2));
        // Runs the queued dispatcher work so the click's command finishes before the captured
        // prefill is read.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("[Labs mission teacher] ", opened!.Title);
        Assert.Equal("teacher", opened.Context["mission_id"]);
        Assert.Equal("0.1.0-labs.5", opened.Context["build_id"]);
        await sp.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task Accepting_the_Labs_terms_stores_the_acceptance_and_turns_usage_statistics_on_declining_does_not()
    {
        var (sp, _, _, server) = await BehindTheGateAsync();
        await using var __ = server;
        var owner = new Window();
        owner.Show();
        var gate = sp.GetRequiredService<ILabsReleaseGate>();
        var settings = sp.GetRequiredService<IAppSettingsStore>();
        var consent = sp.GetRequiredService<ITelemetryConsentService>();
        // Both consents start off, so the accept path can visibly turn telemetry on.
        await consent.SetConsentAsync(false, false);

        // Not awaited yet: the call shows a LabsWelcomeDialog owned by owner and completes only
        // after a button in it is clicked.
        var declining = AIAcademyApp.AcceptLabsTermsAsync(owner, sp, gate);
        AppComposition.Click(ButtonIn(Assert.IsType<LabsWelcomeDialog>(owner.OwnedWindows.Single()), "Decline and exit"));
        Assert.False(await declining);
        Assert.False(settings.Contains("Labs.TermsAccepted.2026-08-16-usage-v1"));
        Assert.False(consent.TelemetryEnabled);

        var accepting = AIAcademyApp.AcceptLabsTermsAsync(owner, sp, gate);
        AppComposition.Click(ButtonIn(owner.OwnedWindows.OfType<LabsWelcomeDialog>().Single(), "Accept and continue"));
        Assert.True(await accepting);
        Assert.True(settings.Get<bool>("Labs.TermsAccepted.2026-08-16-usage-v1"));
        Assert.True(settings.Get<bool>("Labs.TermsAccepted.2026-08-16-usage-v1.UsageStatisticsConsent"));
        Assert.True(settings.Contains("Labs.TermsAccepted.2026-08-16-usage-v1.TrustedUtc"));
        Assert.True(consent.TelemetryEnabled);
        // Accepting turns on usage statistics only; error reporting stays off.
        Assert.False(consent.ErrorReportingEnabled);
        // Accepted once: the next start shows no dialog.
        Assert.True(await AIAcademyApp.AcceptLabsTermsAsync(owner, sp, gate));
        // The third call opened no dialog.
        Assert.Empty(owner.OwnedWindows);
        owner.Close();
        await sp.DisposeAsync();
    }
}
