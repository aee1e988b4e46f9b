/*
 * Keeps a list of the user's issues in sync with an issue service and passes the selected entry to
 * a detail view model. LoadAsync fills Items from the service, filtered by AppIdFilter when set.
 * The service's Changed event triggers a reload on the UI thread, and Dispose detaches that
 * handler. Selecting an item loads its detail, and clearing the selection clears the detail.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteVex.V2.IssueTracking.Services;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.IssueTracking.ViewModels;

/// <summary>Nutzer-Mailbox: Liste eigener Issues + Detail-Ansicht.</summary>
public partial class IssueInboxViewModel : ObservableObject, IDisposable
{
    private readonly IIssueService _service;
    private readonly ILogger<IssueInboxViewModel>? _log;
    private bool _disposed;

    public ObservableCollection<IssueListItem> Items { get; } = new();
    public IssueDetailViewModel DetailVm { get; }
    public string? AppIdFilter { get; set; }

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private IssueListItem? _selected;

    public IssueInboxViewModel(IIssueService service, IssueDetailViewModel detailVm,
        ILogger<IssueInboxViewModel>? log = null)
    {
        _service = service;
        _log = log;
        DetailVm = detailVm;
        _service.Changed += OnServiceChanged;
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        // A call made while a load is running returns at once, so a Changed event during a load is
        // dropped, not queued.
        if (IsLoading) return;
        IsLoading = true;
        StatusMessage = null;
        try
        {
            var page = await _service.ListMyIssuesAsync(AppIdFilter);
            // Items is replaced only after the fetch succeeds, so a failed load leaves the
            // previous list in place.
            Items.Clear();
            foreach (var i in page.Items) Items.Add(i);
            if (Items.Count == 0)
                StatusMessage = "Issues.Inbox.Empty";
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "Inbox load failed");
            StatusMessage = "Issues.Report.Error.Network";
        }
        finally { IsLoading = false; }
    }

    private void OnServiceChanged(object? sender, System.EventArgs e)
        => Dispatcher.UIThread.Post(() => _ = LoadAsync());

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _service.Changed -= OnServiceChanged;
    }

    partial void OnSelectedChanged(IssueListItem? value)
    {
        if (value == null)
        {
            DetailVm.Clear();
            return;
        }
        _ = DetailVm.LoadAsync(value.Id);
    }
}
