namespace GalteVex.V2.Engine.Backends.Shared;

using GalteVex.V2.Core.Storage;
using GalteVex.V2.Engine.Backends.EngineA;
using GalteVex.V2.Engine.Backends.EngineB;
using Microsoft.Extensions.Logging;

/// <summary>
/// App-owned implementation of <see cref="IStorageRelocationParticipant"/>. Before a
/// relocation it stops each engine's child process so files can be copied without an
/// in-use handle. Errors are swallowed and logged at debug level.
/// </summary>
public sealed class LocalEngineRelocationParticipant : IStorageRelocationParticipant
{
    private readonly EngineAManager _engineA;
    private readonly EngineBManager _engineB;
    private readonly ILogger<LocalEngineRelocationParticipant>? _log;

    public LocalEngineRelocationParticipant(EngineAManager engineA, EngineBManager engineB, ILogger<LocalEngineRelocationParticipant>? log = null)
    {
        _engineA = engineA;
        _engineB = engineB;
        _log = log;
    }

    /// <summary>
    /// Engine A is stopped before engine B; a failure or cancellation in one stop is logged and the
    /// other stop still runs.
    /// </summary>
    public async Task PrepareForRelocationAsync(CancellationToken ct = default)
    {
        // Stop any managed child processes so file handles on the old directory are
        // closed before the storage layer attempts the move. Errors are swallowed.
        if (_engineA is not null)
        {
            // Cancellation surfaces as an exception here too, so it is also swallowed and does not
            // abort the relocation.
            try
            {
                await _engineA.StopAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Logged at debug only, since the storage layer's own move failure would report
                // any handle still held open.
                _log?.LogDebug(ex, "EngineA stop for relocation failed.");
            }
        }

        if (_engineB is not null)
        {
            try
            {
                await _engineB.StopAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log?.LogDebug(ex, "EngineB stop for relocation failed.");
            }
        }
    }
}
