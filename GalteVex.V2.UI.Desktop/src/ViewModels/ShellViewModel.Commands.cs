namespace GalteVex.V2.UI.Desktop.ViewModels;

public sealed partial class ShellViewModel
{
    /// <summary>Title, body and context fields that the next issue report opens with.</summary>
    public sealed record IssueReportPrefill(string Title, string Body, Dictionary<string, string> Context);

    private IssueReportPrefill? _pendingIssueReport;

    /// <summary>Opens the issue report dialog; set by the issue-report host, null while none is wired.</summary>
    public Func<Task>? OpenIssueReportAsync { get; set; }

    /// <summary>Opens the issue inbox (the user's issues and the detail of one); set with the report opener.</summary>
    public Func<Task>? OpenIssueInboxAsync { get; set; }

    /// <summary>Raised when a page asks the Settings page to bring a section (and an item in it) into view.</summary>
    public event EventHandler<HighlightSettingsSectionEventArgs>? HighlightSettingsSection;

    /// <summary>Stores the prefill; the next issue report that opens takes it (<see cref="TakeIssueReportPrefill"/>).</summary>
    public void PrefillNextIssueReport(IssueReportPrefill prefill) => _pendingIssueReport = prefill;

    /// <summary>Hands out the stored prefill once and clears it.</summary>
    public IssueReportPrefill? TakeIssueReportPrefill() => Interlocked.Exchange(ref _pendingIssueReport, null);

    public void RaiseHighlightSettingsSection(string section, string? extra) =>
        HighlightSettingsSection?.Invoke(this, new HighlightSettingsSectionEventArgs(section, extra));
}
