namespace GalteVex.V2.Engine.Backends.Shared;

/// <summary>
/// Controls whether and how a provider's engine runtime updates itself.
/// GalteVex.V2.Engine ships a default implementation that reads the app settings and the EngineUpdate options.
/// Third-party providers can implement this to apply ecosystem-specific policy
/// (e.g., per-provider config keys) without coupling to GalteVex.V2.Engine's config schema.
/// </summary>
public interface IEngineUpdatePolicy
{
    /// <summary>
    /// Returns true if automatic updates should be applied for this runtime.
    /// Called once per background check cycle — not on every inference request.
    /// </summary>
    bool IsAutoUpdateEnabled(string runtimeId);

    /// <summary>
    /// Returns true if pre-release (beta/rc/nightly) upstream releases are eligible
    /// for update. Default false (stable releases only).
    /// </summary>
    bool AllowPrerelease(string runtimeId);

    /// <summary>How often to check GitHub for a new release.</summary>
    TimeSpan CheckInterval { get; }
}
