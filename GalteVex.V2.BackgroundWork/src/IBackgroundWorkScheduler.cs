namespace GalteVex.V2.BackgroundWork;

/// <summary>
/// Runs the app's background work by priority; Low work waits while the machine is under pressure.
/// </summary>
public interface IBackgroundWorkScheduler
{
    int PendingCount { get; }
    bool IsThrottled { get; }
    int CompletedInBatch { get; }
    int BatchTotal { get; }
    TimeSpan? EstimatedTimeRemaining { get; }
    string? PauseReason { get; }
    bool UserPaused { get; }

    event EventHandler? StateChanged;

    IReadOnlyList<WorkItemSnapshot> SnapshotItems();

    Task EnqueueAsync(
        Func<CancellationToken, Task> work,
        WorkPriority priority = WorkPriority.Normal,
        string? label = null,
        CancellationToken ct = default);

    void CancelQueued();

    void SetUserPaused(bool paused, TimeSpan? autoResumeAfter = null);
}
