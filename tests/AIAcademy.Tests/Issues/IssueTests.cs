/*
 * Tests issue tracking in the composed app against a local registration server. A report with
 * attachments and logs is submitted and then read in the inbox and the detail view, and a staff
 * reply raises a toast and the unread counts. Other tests cover the secret that issue calls need,
 * reopening only resolved issues, and a report keeping its text when the server is down. Compose
 * builds the app over a temporary folder, and BootstrappedAsync also runs the registration
 * bootstrap that issue calls need first. StaffReplyAsync posts to the server's staff route, so a
 * reply or a status change shows up the next time the app reads the issue.
 */
using System.Collections.Specialized;
using System.Net.Http.Json;
using System.Text.Json;
using AIAcademy.Tests.Chat;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.IssueTracking.Services;
using GalteVex.V2.IssueTracking.ViewModels;
using GalteVex.V2.IssueTracking.Views;
using GalteVex.V2.Registration;
using GalteVex.V2.UI.Controls;
using GalteVex.V2.UI.Desktop.Shell;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using StandIn.Servers;
using SukiUI.Toasts;

namespace AIAcademy.Tests.Issues;

public class IssueTests
{
    /// <summary>The app as composed after the gate, its issue server (the registration worker) on the stand-ins.</summary>
    private static ServiceProvider Compose(Uri standIns) => AppComposition.Compose(AppComposition.Configuration(standIns), Directory.CreateTempSubdirectory("issues-").FullName);

    private static async Task<ServiceProvider> BootstrappedAsync(Uri standIns)
    {
        var sp = Compose(standIns);
        await sp.GetRequiredService<IRegistrationService>().BootstrapIfNeededAsync();
        return sp;
    }

    /// <summary>
    /// The status is optional; when it is given, the reply changes the issue's status as well.
    /// </summary>
    private static Task StaffReplyAsync(Uri standIns, string issueId, string body, string? status = null)
        => new HttpClient().PostAsJsonAsync(new Uri(standIns, $"registration/staff/issues/{issueId}/reply"), new { body, status });

    [AvaloniaFact]
    public async Task A_Labs_report_with_logs_reaches_the_inbox_and_a_staff_reply_notifies_and_shows_in_the_detail()
    {
        var (server, standIns) = await StandInServers.StartAsync();
        await using var _ = server;
        await using var sp = Compose(standIns);
        var shell = await AppComposition.AfterGateAsync(sp);
        // Bootstrap runs after the shell is built, and the submit further down depends on it.
        await sp.GetRequiredService<IRegistrationService>().BootstrapIfNeededAsync();
        // This warning is expected to turn up later in the attached log file.
        sp.GetRequiredService<ILogger<IssueTests>>().LogWarning("Lesson player stopped at step 3");
        var file = Path.Combine(sp.GetRequiredService<ISharedStorage>().Root, "steps.txt");
        File.WriteAllText(file, "1. open the lesson");
        var png = Path.Combine(sp.GetRequiredService<ISharedStorage>().Root, "screen.png");
        // The PNG bytes come from TrainingJobTests.BlankMapPng, which gives the report an image
        // attachment.
        File.WriteAllBytes(png, Training.TrainingJobTests.BlankMapPng);

        // What the shell does with 001's Labs prefill: a fresh report view model, filled once.
        var report = sp.GetRequiredService<IssueReportViewModel>();
        report.Title = "[Labs mission lesson-player] stops";
        report.Description = "Mission: Lesson player\n\nWhat I observed:\nit stopped";
        report.ClientContextJson = JsonSerializer.Serialize(new Dictionary<string, string> { ["release_channel"] = "labs", ["mission_id"] = "lesson-player" });
        report.SelectedCategory = report.Categories.Single(c => c.Value == IssueCategory.Bug);
        report.AddAttachmentFromFile(file);
        report.AddAttachmentFromFile(png);
        // The two files plus the log make up the three attachments that the inbox row must count.
        report.AttachLogs = true;
        IssueSubmissionResult? submitted = null;
        report.Submitted += (_, r) => submitted = r;
        await report.SubmitCommand.ExecuteAsync(null);
        Assert.Null(report.ErrorKey);
        // On success ErrorKey stays null and the Submitted result reports the status "open".
        Assert.Equal("open", submitted!.Status);

        var inbox = sp.GetRequiredService<IssueInboxViewModel>();
        await inbox.LoadAsync();
        var row = Assert.Single(inbox.Items);
        Assert.Equal((submitted.Id, "bug", 3), (row.Id, row.Category, row.AttachmentCount));
        inbox.Selected = row;
        var detail = inbox.DetailVm;
        // Selecting a row loads its detail asynchronously, so HasIssue is polled.
        Assert.True(await AppComposition.EventuallyAsync(() => detail.HasIssue));
        Assert.Contains("\"mission_id\":\"lesson-player\"", detail.Header!.ClientContextJson);
        string? opened = null;
        // OpenFileAsync is replaced so that it reads the file instead of opening it, which lets
        // the test check the log's text.
        detail.OpenFileAsync = path => { opened = File.ReadAllText(path); return Task.CompletedTask; };
        await detail.OpenAttachmentCommand.ExecuteAsync(detail.Attachments.Single(a => a.Attachment.Filename == "ai-academy-logs.txt").Attachment);
        Assert.Contains("Lesson player stopped at step 3", opened);
        // Viewing the issue marks it read, which brings its unread count to zero.
        Assert.True(await AppComposition.EventuallyAsync(() => inbox.Items.Single().UnreadForUser == 0));

        // The shell window joins issue tracking (poller and watcher); the poller's first refresh sees the reply.
        var toasts = new List<SukiToast>();
        ((INotifyCollectionChanged)((SukiToastManager)shell.ToastManager).Toasts).CollectionChanged += (_, e) => toasts.AddRange(e.NewItems?.Cast<SukiToast>() ?? []);
        // The reply is posted before the window exists, so nothing has read it before the shell
        // starts tracking.
        await StaffReplyAsync(standIns, row.Id, "Thanks, we can reproduce it.");
        var window = new DesktopShellWindow(shell);
        window.Show();
        // Exactly one toast and one unread item are expected, and the toast text quotes the
        // report's title.
        Assert.True(await AppComposition.EventuallyAsync(() => toasts.Count == 1 && inbox.Items.Single().UnreadForUser == 1));
        Assert.Equal(("Issue updated", $"Your issue \"{report.Title}\" has an update."), (toasts[0].Title, toasts[0].Content));
        Assert.Equal(1, sp.GetRequiredService<IIssueService>().UnreadCount);
        Assert.Equal(1, shell.UnreadIssueCount);

        // The shell's entry shows the count and opens the inbox; picking the issue there shows the staff comment.
        var entry = window.GetVisualDescendants().OfType<Button>().Single(b => b.Name == "IssueInboxEntry");
        Assert.Contains(entry.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "1" && t.IsEffectivelyVisible);
        AppComposition.Click(entry);
        // RunJobs processes the queued UI work so that the inbox view exists before the test
        // searches for it.
        Dispatcher.UIThread.RunJobs();
        var list = window.GetVisualDescendants().OfType<IssueInboxView>().Single().FindControl<ListBox>("IssueList")!;
        Assert.True(await AppComposition.EventuallyAsync(() => !inbox.IsLoading));
        // The selection is made on the ListBox, not the view model, so the view's binding must
        // carry it through.
        list.SelectedItem = list.Items.Single();
        // Reading the reply clears the unread count and reloads the list; the detail goes on showing it.
        Assert.True(await AppComposition.EventuallyAsync(() => shell.UnreadIssueCount == 0 && !inbox.IsLoading));
        Assert.True(await AppComposition.EventuallyAsync(() => window.GetVisualDescendants().OfType<IssueDetailView>().Single()
            .GetVisualDescendants().OfType<MarkdownView>().Any(m => m.Markdown == "Thanks, we can reproduce it.")));
        // The attached image's row shows its preview.
        Assert.True(await AppComposition.EventuallyAsync(() => detail.Attachments.Single(a => a.IsImage).Preview is not null));
        // The server sends neither date: the view writes none back into the issue, and neither the expected nor the completed row shows.
        Assert.Equal<DateTimeOffset?[]>([null, null], [detail.Header!.ExpectedCompleteUtc, detail.Header.ActualCompleteUtc]);
        Assert.DoesNotContain(window.GetVisualDescendants().OfType<IssueDetailView>().Single().GetVisualDescendants().OfType<TextBlock>(),
            t => t.IsEffectivelyVisible && t.Inlines!.OfType<Run>().Any(r => r.Text is "Expected" or "Completed"));
        // So far the only comment is the staff reply.
        Assert.Equal("staff", detail.Comments.Single().Comment.Author);
        detail.ReplyBody = "It also happens on step 4.";
        await detail.ReplyCommand.ExecuteAsync(null);
        // Sending a reply adds it to the comments and clears the reply box.
        Assert.Equal(2, detail.Comments.Count);
        Assert.Equal("", detail.ReplyBody);
    }

    [Fact]
    public async Task Issue_calls_need_the_secret_the_registration_server_issued()
    {
        var (server, standIns) = await StandInServers.StartAsync();
        await using var _ = server;
        var draft = new IssueDraft("", "Crash", "", IssueCategory.Bug, "1.0", "linux", "", []);

        // An app that was never bootstrapped fails to submit, with a message that mentions
        // bootstrap.
        var never = Compose(standIns).GetRequiredService<IIssueService>();
        var none = await Assert.ThrowsAsync<InvalidOperationException>(() => never.SubmitIssueAsync(draft));
        Assert.Contains("bootstrap", none.Message);

        var sp = await BootstrappedAsync(standIns);
        // After the stored secret is overwritten, the submit is expected to fail with 401 and
        // invalid_secret.
        await sp.GetRequiredService<FileBackedRegistrationStore>().WriteSecretAsync(new byte[32]);
        var wrong = await Assert.ThrowsAsync<IssueServiceException>(() => sp.GetRequiredService<IIssueService>().SubmitIssueAsync(draft));
        Assert.Equal((401, "invalid_secret"), (wrong.StatusCode, wrong.ErrorCode));
    }

    [Fact]
    public async Task Only_a_resolved_issue_can_be_reopened_and_the_history_records_it()
    {
        var (server, standIns) = await StandInServers.StartAsync();
        await using var _ = server;
        var sp = await BootstrappedAsync(standIns);
        var issues = sp.GetRequiredService<IIssueService>();
        var id = (await issues.SubmitIssueAsync(new IssueDraft("", "Quiz score wrong", "", IssueCategory.Bug, "1.0", "linux", "", []))).Id;

        // A newly submitted issue is open, and reopening it fails with 409 and not_reopenable.
        var open = await Assert.ThrowsAsync<IssueServiceException>(() => issues.ReopenIssueAsync(id));
        Assert.Equal((409, "not_reopenable"), (open.StatusCode, open.ErrorCode));

        // The staff reply also sets the status to resolved, after which the detail view allows a
        // reopen.
        await StaffReplyAsync(standIns, id, "Fixed in the next build.", "resolved");
        var detail = sp.GetRequiredService<IssueDetailViewModel>();
        await detail.LoadAsync(id);
        Assert.True(detail.CanReopen);
        await detail.ReopenCommand.ExecuteAsync(null);
        Assert.Equal("open", detail.Header!.Status);
        Assert.False(detail.CanReopen);
        // A reopen records an audit entry from resolved to open and blocks a second reopen.
        Assert.Contains(detail.Audit, a => (a.Action, a.BeforeValue, a.AfterValue) == ("reopen", "resolved", "open"));
    }

    [Fact]
    public async Task A_report_needs_a_title_and_keeps_its_text_when_the_server_is_down()
    {
        var (server, standIns) = await StandInServers.StartAsync();
        var sp = await BootstrappedAsync(standIns);
        // The server is disposed after bootstrap, so the submit fails on the network even though a
        // secret is stored.
        await server.DisposeAsync();
        var report = sp.GetRequiredService<IssueReportViewModel>();
        // Submit stays disabled until a title is set.
        Assert.False(report.SubmitCommand.CanExecute(null));
        report.Title = "Voice stops";
        Assert.True(report.SubmitCommand.CanExecute(null));
        var submitted = false;
        report.Submitted += (_, _) => submitted = true;

        await report.SubmitCommand.ExecuteAsync(null);

        Assert.False(submitted);
        // A network failure sets the Network error key, keeps the title, ends the submission and
        // never raises Submitted.
        Assert.Equal(("Issues.Report.Error.Network", "Voice stops", false), (report.ErrorKey, report.Title, report.IsSubmitting));
    }
}
