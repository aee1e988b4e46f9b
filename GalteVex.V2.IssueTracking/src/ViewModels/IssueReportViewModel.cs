using System.Collections.ObjectModel;
using System.Text;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteVex.V2.Core.Diagnostics;
using GalteVex.V2.IssueTracking.Services;
using GalteVex.V2.Registration;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.IssueTracking.ViewModels;

/// <summary>
/// The report form: title, description, category, attached files and an optional tail of the
/// app's recent (redacted) logs. Submit sends one <see cref="IssueDraft"/>.
/// </summary>
public partial class IssueReportViewModel : ObservableObject
{
    private readonly IIssueService _service;
    private readonly IssueTrackingOptions _options;
    private readonly IDiagnosticLogProvider? _logs;
    private readonly ILogger<IssueReportViewModel>? _log;
    private DiagnosticLogSnapshot? _snapshot;

    public IssueReportViewModel(IIssueService service, IssueTrackingOptions options,
        IDiagnosticLogProvider? logs = null, ILogger<IssueReportViewModel>? log = null)
    {
        _service = service;
        _options = options;
        _logs = logs;
        _log = log;
        Categories = Enum.GetValues<IssueCategory>().Select(c => new CategoryChoice(c, $"Issues.Category.{c}")).ToArray();
        _selectedCategory = Categories[0];
    }

    public sealed record CategoryChoice(IssueCategory Value, string LabelKey);

    public sealed record AttachmentRow(string FileName, string ContentType, byte[] Bytes, Bitmap? Thumbnail)
    {
        public bool IsImage => Thumbnail is not null;
        public string SizeText => Bytes.Length < 1024 ? $"{Bytes.Length} B"
            : Bytes.Length < 1048576 ? $"{Bytes.Length / 1024.0:F1} KB"
            : $"{Bytes.Length / 1048576.0:F1} MB";
    }

    public IReadOnlyList<CategoryChoice> Categories { get; }
    public ObservableCollection<AttachmentRow> Attachments { get; } = new();

    /// <summary>Sent as client_context; the opener of a prefilled report sets it.</summary>
    public string? ClientContextJson { get; set; }

    public bool CanAttachLogs => _logs is not null;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SubmitCommand))] private string _title = "";
    [ObservableProperty] private string _description = "";
    [ObservableProperty] private CategoryChoice _selectedCategory;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SubmitCommand))] private bool _isSubmitting;
    [ObservableProperty] private bool _attachLogs;
    [ObservableProperty] private bool _isLoadingLogs;
    [ObservableProperty] private bool _isLogPreviewVisible;
    [ObservableProperty] private string? _logPreviewSummary;
    [ObservableProperty] private string? _logPreviewText;

    /// <summary>A resource key, shown through LocalizationKeyConverter.</summary>
    [ObservableProperty] private string? _errorKey;

    public event EventHandler<IssueSubmissionResult>? Submitted;

    public void AddAttachmentFromFile(string path)
    {
        byte[] bytes;
        try { bytes = File.ReadAllBytes(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log?.LogWarning(ex, "Reading attachment {Path} failed", path);
            return;
        }
        var ext = Path.GetExtension(path).ToLowerInvariant();
        var type = ext switch
        {
            ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".webp" => "image/webp", ".gif" => "image/gif",
            ".txt" or ".log" => "text/plain", ".md" => "text/markdown", ".json" => "application/json",
            ".zip" => "application/zip", ".pdf" => "application/pdf", _ => "application/octet-stream",
        };
        Bitmap? thumbnail = null;
        // An image that does not decode is still attached, only without its preview.
        if (type.StartsWith("image/", StringComparison.Ordinal))
            try { thumbnail = new Bitmap(new MemoryStream(bytes)); } catch (Exception ex) { _log?.LogDebug(ex, "No thumbnail for {Path}", path); }
        Attachments.Add(new AttachmentRow(Path.GetFileName(path), type, bytes, thumbnail));
    }

    [RelayCommand]
    private void RemoveAttachment(AttachmentRow? row)
    {
        if (row is not null) Attachments.Remove(row);
    }

    [RelayCommand]
    private async Task ToggleLogPreviewAsync()
    {
        if (IsLogPreviewVisible)
        {
            IsLogPreviewVisible = false;
            return;
        }
        var snapshot = await LoadLogsAsync();
        LogPreviewText = snapshot?.Text ?? "";
        LogPreviewSummary = snapshot is null
            ? "No recent log was found."
            : $"{snapshot.Lines} lines from {snapshot.Files} file(s), {snapshot.BytesRead:N0} bytes read.";
        IsLogPreviewVisible = true;
    }

    private async Task<DiagnosticLogSnapshot?> LoadLogsAsync()
    {
        if (_snapshot is not null || _logs is null) return _snapshot;
        IsLoadingLogs = true;
        try { return _snapshot = await _logs.CollectRecentAsync(); }
        finally { IsLoadingLogs = false; }
    }

    private bool CanSubmit() => !IsSubmitting && !string.IsNullOrWhiteSpace(Title);

    [RelayCommand(CanExecute = nameof(CanSubmit))]
    private async Task SubmitAsync()
    {
        IsSubmitting = true;
        ErrorKey = null;
        try
        {
            var files = Attachments.Select(a => new IssueDraftAttachment(a.FileName, a.ContentType, a.Bytes)).ToList();
            if (AttachLogs && await LoadLogsAsync() is { Text: { Length: > 0 } text } snapshot)
                files.Add(new IssueDraftAttachment(snapshot.FileName ?? "logs.txt", "text/plain", Encoding.UTF8.GetBytes(text)));
            var info = ClientInstallInfo.Detect();
            var draft = new IssueDraft(_options.AppId, Title.Trim(), Description, SelectedCategory.Value,
                info.AppVersion ?? AppVersionHelper.Resolve("0.0.0"), info.Platform ?? "", ClientContextJson ?? "", files);
            var result = await _service.SubmitIssueAsync(draft);
            Submitted?.Invoke(this, result);
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "Issue submit failed");
            ErrorKey = "Issues.Report.Error.Network";
        }
        finally
        {
            IsSubmitting = false;
        }
    }
}
