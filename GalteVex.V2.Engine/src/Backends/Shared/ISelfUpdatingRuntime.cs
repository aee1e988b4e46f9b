using GalteVex.V2.Core.Engine;

namespace GalteVex.V2.Engine.Backends.Shared;

/// <summary>
/// Manages the lifecycle of a single self-updating runtime asset (e.g., llama-server,
/// whisper-cli, sd). Consumed by the process lifecycle manager when implementing
/// double-buffered handoff.
/// </summary>
public interface ISelfUpdatingRuntime
{
    /// <summary>The tag of the currently installed (active) version, e.g. "b8970". Null if none installed yet.</summary>
    string? InstalledVersion { get; }

    /// <summary>The tag of a downloaded but not yet promoted version, if any. Null when no update is pending.</summary>
    string? PendingVersion { get; }

    /// <summary>True when a newer version has been downloaded and is waiting to be promoted.</summary>
    bool UpdateReady { get; }

    /// <summary>
    /// Checks for a newer release upstream, downloads it to a staging location, and
    /// verifies integrity. Does not swap in the new version — call
    /// <see cref="ForceApplyNowAsync"/> to do that.
    /// Returns the new version's tag on success, or null if already up-to-date.
    /// </summary>
    Task<string?> CheckAndStageUpdateAsync(IProgress<DownloadProgress>? progress, CancellationToken ct);

    /// <summary>
    /// Promotes the staged version to active. The caller is responsible for
    /// stopping any running process before calling this, and for restarting
    /// afterward if needed.
    /// </summary>
    Task ForceApplyNowAsync(IProgress<DownloadProgress>? progress, CancellationToken ct);
}

/// <summary>
/// Marker interface for backends that expose a self-updating runtime.
/// Used by the host to enumerate updatable backends at startup and wire
/// the background update check without coupling to concrete backend types.
/// </summary>
public interface ISelfUpdatingRuntimeBackend
{
    /// <summary>
    /// Label for this backend. Nothing in this interface ties it to a runtime ID or requires it to
    /// be unique.
    /// </summary>
    string DisplayName { get; }
    /// <summary>
    /// Staging through CheckAndStageUpdateAsync never changes the active version; only
    /// ForceApplyNowAsync swaps it in. Stop the backend's running process before that call, and
    /// restart it afterwards if needed.
    /// </summary>
    ISelfUpdatingRuntime SelfUpdatingRuntime { get; }

    /// <summary>
    /// Returns true if the host app should run the background update check for
    /// this backend. Defaults to checking the global auto_update_engine config.
    /// Apps can override via host-side config keys.
    /// </summary>
    Func<bool> ShouldSelfUpdate { get; set; }
}
