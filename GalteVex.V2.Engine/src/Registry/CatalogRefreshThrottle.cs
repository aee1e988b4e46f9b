using System;
using System.IO;
using System.Text.Json;
using GalteVex.V2.Core.Storage;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Engine.Registry;

/// <summary>
/// Per-source catalog-refresh timestamp gate. Persists the last-refresh time to disk so a quick
/// re-open of the models browse screen does not re-hit the network. This class owns the timestamp
/// file and exposes ShouldSkip / MarkRefreshed; the caller owns the actual probe and decides what
/// to do with the cached capabilities.
/// </summary>
public sealed class CatalogRefreshThrottle
{
    private readonly ISharedStorage _storage;
    private readonly ILogger _log;

    public CatalogRefreshThrottle(ISharedStorage storage, ILogger log)
    {
        _storage = storage;
        _log = log;
    }

    private string PathFor(string sourceId) =>
        Path.Combine(_storage.Ensure(_storage.Registry), $"{sourceId}-catalog-refresh.json");

    /// <summary>
    /// True when <paramref name="sourceId"/> was successfully refreshed within
    /// <paramref name="interval"/>. Always false when <paramref name="force"/> is set (user-triggered
    /// pull-to-refresh) or when the timestamp file is missing or unreadable.
    /// </summary>
    public bool ShouldSkip(string sourceId, TimeSpan interval, bool force)
    {
        if (force) return false;
        try
        {
            var path = PathFor(sourceId);
            if (!File.Exists(path)) return false;
            var state = JsonSerializer.Deserialize<ThrottleState>(File.ReadAllText(path));
            // A timestamp in the future gives a negative age, which is below any positive
            // interval, so it skips.
            return state is not null && DateTime.UtcNow - state.LastRefreshUtc < interval;
        }
        catch
        {
            // Corrupt sidecar — treat as no prior refresh so the next call probes.
            return false;
        }
    }

    /// <summary>Record now as the last successful refresh time for <paramref name="sourceId"/>.</summary>
    public void MarkRefreshed(string sourceId)
    {
        try
        {
            // Failure to persist only logs; the next ShouldSkip then returns false and probes
            // again.
            File.WriteAllText(PathFor(sourceId), JsonSerializer.Serialize(new ThrottleState
            {
                LastRefreshUtc = DateTime.UtcNow,
            }));
        }
        catch (Exception ex)
        {
            // Logged at debug level since losing the timestamp only costs an extra network
            // refresh.
            _log.LogDebug(ex, "Could not persist catalog refresh timestamp for {Source}", sourceId);
        }
    }

    private sealed class ThrottleState
    {
        public DateTime LastRefreshUtc { get; set; }
    }
}
