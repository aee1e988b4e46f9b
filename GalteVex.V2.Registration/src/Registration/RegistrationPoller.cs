/*
 * Runs registration upkeep in the background for the host. StartAsync launches one loop that
 * bootstraps if needed, syncs status with the current licence tier, then waits six hours,
 * repeating until StopAsync or Dispose cancels it. The loop task and its cancellation source are
 * the only state, and a second StartAsync does nothing while the loop exists.
 */
using GalteVex.V2.Core.Licensing;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Registration;

/// <summary>
/// Keeps the registration token fresh: bootstraps, then syncs status with the current licence tier
/// at start and every <see cref="Interval"/> until stopped. Failures are left to the next round.
/// </summary>
public sealed class RegistrationPoller : IHostedService, IDisposable
{
    public static readonly TimeSpan Interval = TimeSpan.FromHours(6);

    private readonly IRegistrationService _registration;
    private readonly ILicenseService? _license;
    private readonly ILogger<RegistrationPoller>? _log;
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public RegistrationPoller(IRegistrationService registration, ILicenseService? license = null, ILogger<RegistrationPoller>? log = null)
    {
        _registration = registration;
        _license = license;
        _log = log;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (_loop is not null) return Task.CompletedTask;
        _cts = new CancellationTokenSource();
        _loop = Task.Run(() => LoopAsync(_cts.Token));
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_cts is null || _loop is null) return;
        _cts.Cancel();
        // Waits for the loop to see cancellation, for no longer than the host's stop token allows;
        // the swallowed OperationCanceledException covers that token running out.
        try { await _loop.WaitAsync(cancellationToken).ConfigureAwait(false); } catch (OperationCanceledException) { }
        _loop = null;
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await _registration.BootstrapIfNeededAsync(ct).ConfigureAwait(false);
                // Without a licence service, the reported tier is Free.
                await _registration.SyncStatusAsync(_license?.Tier ?? LicenseTier.Free, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { _log?.LogDebug(ex, "Registration poll failed"); }
            // Cancellation during the delay ends the loop at once instead of waiting out the six
            // hours.
            try { await Task.Delay(Interval, ct).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
        }
    }

    public void Dispose() => _cts?.Cancel();
}
