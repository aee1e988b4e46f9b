using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.IssueTracking.Services;

/// <summary>
/// Drives the issue inbox's poll cadence: once a minute (60 s), calls
/// <see cref="IIssueService.RefreshAsync"/>. The loop starts when the service is
/// constructed and stops when it is disposed.
/// </summary>
public sealed class IssuePollingService : IDisposable
{
    public const int PollIntervalSeconds = 60;

    private readonly IIssueService _service;
    private readonly ILogger<IssuePollingService> _log;
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _runner;

    public IssuePollingService(IIssueService service, ILogger<IssuePollingService> log)
    {
        _service = service;
        _log = log;
        // The loop starts in the constructor; the task is kept so Dispose can wait for it.
        _runner = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        // Give the app a moment to settle before the first background fetch.
        try { await Task.Delay(TimeSpan.FromSeconds(5), _cts.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }

        // A cancellation caught while refreshing or waiting ends the loop; any other refresh
        // failure is logged and the next poll still runs.
        while (!_cts.IsCancellationRequested)
        {
            try { await _service.RefreshAsync(_cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { _log.LogDebug(ex, "Issue inbox refresh failed"); }

            // Waits a full 60 s after each refresh ends, so slow refreshes push later polls back
            // rather than overlapping.
            try { await Task.Delay(TimeSpan.FromSeconds(PollIntervalSeconds), _cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        // Waits at most 1 s, so Dispose does not block on a refresh that ignores cancellation; any
        // exception from the wait is ignored.
        try { _runner.Wait(TimeSpan.FromSeconds(1)); } catch { }
        _cts.Dispose();
    }
}
