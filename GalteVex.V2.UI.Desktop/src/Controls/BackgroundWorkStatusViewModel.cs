using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteVex.V2.BackgroundWork;
using Material.Icons;

namespace GalteVex.V2.UI.Desktop.Controls;

/// <summary>
/// State of the background work scheduler for the status-bar indicator: progress of the batch, pause,
/// resume and stop, and the queue list with its filter. Follows the scheduler's StateChanged.
/// </summary>
public sealed partial class BackgroundWorkStatusViewModel : ObservableObject
{
    private readonly IBackgroundWorkScheduler _scheduler;
    private readonly Action<string>? _openItem;
    private IReadOnlyList<WorkItemSnapshot> _items = [];

    [ObservableProperty] private bool _hasWork;
    [ObservableProperty] private bool _isPaused;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _statusText = string.Empty;
    [ObservableProperty] private string _detailText = string.Empty;
    [ObservableProperty] private bool _isDetailsOpen;
    [ObservableProperty] private int _processingCount;
    [ObservableProperty] private int _queuedCount;
    [ObservableProperty] private int _doneCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFilterAll), nameof(IsFilterProcessing), nameof(IsFilterQueued), nameof(IsFilterDone))]
    private QueueFilter _filter;

    /// <param name="openItem">Opens the item behind a queue row (its payload); null leaves rows inert.</param>
    public BackgroundWorkStatusViewModel(IBackgroundWorkScheduler scheduler, Action<string>? openItem = null)
    {
        _scheduler = scheduler;
        _openItem = openItem;
        // StateChanged may be raised off the UI thread, and Refresh writes bound properties and
        // FilteredItems, so it is posted to the UI thread.
        scheduler.StateChanged += (_, _) => Dispatcher.UIThread.Post(Refresh);
        Refresh();
    }

    public ObservableCollection<WorkItemRow> FilteredItems { get; } = [];

    public bool CanPause => HasWork && !IsPaused;
    public bool CanResume => IsPaused;
    public bool CanStop => HasWork;

    public bool IsFilterAll => Filter == QueueFilter.All;
    public bool IsFilterProcessing => Filter == QueueFilter.Processing;
    public bool IsFilterQueued => Filter == QueueFilter.Queued;
    public bool IsFilterDone => Filter == QueueFilter.Done;

    public void ActivateItem(WorkItemRow row)
    {
        // Rows with an empty payload do nothing, and neither does any row when no openItem was
        // given.
        if (!string.IsNullOrEmpty(row.Payload))
            _openItem?.Invoke(row.Payload);
    }

    [RelayCommand] private void ToggleDetails() => IsDetailsOpen = !IsDetailsOpen;
    [RelayCommand] private void Pause() => _scheduler.SetUserPaused(true);
    /// <summary>
    /// Passes a 15-minute duration to the scheduler along with the pause.
    /// </summary>
    [RelayCommand] private void PauseTemporarily() => _scheduler.SetUserPaused(true, TimeSpan.FromMinutes(15));
    [RelayCommand] private void Resume() => _scheduler.SetUserPaused(false);
    [RelayCommand] private void Stop() => _scheduler.CancelQueued();

    [RelayCommand]
    private void SetFilter(QueueFilter filter)
    {
        Filter = filter;
        FillRows();
    }

    private void Refresh()
    {
        _items = _scheduler.SnapshotItems();
        HasWork = _scheduler.PendingCount > 0;
        IsPaused = _scheduler.UserPaused;
        // A fraction from 0 to 1, for example 3 of 12 gives 0.25. An empty batch stays at 0 rather
        // than dividing by zero.
        Progress = _scheduler.BatchTotal > 0 ? (double)_scheduler.CompletedInBatch / _scheduler.BatchTotal : 0;
        // Paused takes precedence over throttled, and throttled over the batch count.
        StatusText = IsPaused ? "Paused"
            : _scheduler.IsThrottled ? $"Waiting: {_scheduler.PauseReason}"
            : $"Analyzing {_scheduler.CompletedInBatch} of {_scheduler.BatchTotal}";
        // Rounds to whole minutes with a floor of 1, so 20 seconds shows "about 1 min left" and
        // 2.6 minutes shows "about 3". With no estimate the text is empty.
        DetailText = _scheduler.EstimatedTimeRemaining is { } eta ? $"about {Math.Max(1, (int)Math.Round(eta.TotalMinutes))} min left" : string.Empty;
        ProcessingCount = _items.Count(i => i.State == WorkItemState.Running);
        QueuedCount = _items.Count(i => i.State == WorkItemState.Queued);
        // Done is every state other than Running and Queued, matching the Done filter below.
        DoneCount = _items.Count - ProcessingCount - QueuedCount;
        // These are computed from HasWork and IsPaused, so their change notices are raised by
        // hand.
        OnPropertyChanged(nameof(CanPause));
        OnPropertyChanged(nameof(CanResume));
        OnPropertyChanged(nameof(CanStop));
        FillRows();
    }

    private void FillRows()
    {
        // Rows are rebuilt as new objects from the last snapshot on every refresh and every filter
        // change.
        FilteredItems.Clear();
        foreach (var item in _items.Where(i => Filter switch
                 {
                     QueueFilter.Processing => i.State == WorkItemState.Running,
                     QueueFilter.Queued => i.State == WorkItemState.Queued,
                     QueueFilter.Done => i.State is not (WorkItemState.Running or WorkItemState.Queued),
                     _ => true,
                 }))
        {
            // Finished items are drawn at 0.6 opacity. Payload is the item id in invariant
            // culture, which ActivateItem hands to openItem.
            FilteredItems.Add(new WorkItemRow
            {
                Title = item.Label,
                StateText = item.State.ToString(),
                Icon = item.State switch
                {
                    WorkItemState.Queued => MaterialIconKind.ClockOutline,
                    WorkItemState.Running => MaterialIconKind.Creation,
                    WorkItemState.Completed => MaterialIconKind.CheckCircleOutline,
                    WorkItemState.Failed => MaterialIconKind.AlertCircleOutline,
                    _ => MaterialIconKind.Cancel,
                },
                Opacity = item.State is WorkItemState.Queued or WorkItemState.Running ? 1.0 : 0.6,
                Payload = item.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
            });
        }
    }
}
