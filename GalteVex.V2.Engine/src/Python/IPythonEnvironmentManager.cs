using GalteVex.V2.Core.Engine;

namespace GalteVex.V2.Engine.Python;

/// <summary>
/// Manages uv-managed Python environments for HuggingFace direct-inference backends.
/// Each named environment owns its own venv under ~/.upstream/python/{envName}/
/// (overridable through <see cref="IUpstreamPaths.PythonRootOverride"/>).
///
/// Environments are created lazily on first use; repeat calls are fast because
/// they hash requirements.txt and skip if unchanged.
/// </summary>
public interface IPythonEnvironmentManager
{
    /// <summary>
    /// Register a named environment spec. Must be called before EnsureReady /
    /// RunStreamingAsync. Later registrations with the same name overwrite.
    /// </summary>
    void Register(PythonEnvironmentSpec spec);

    /// <summary>
    /// Ensure the environment exists and its requirements are installed.
    /// Safe to call on every inference — skips install if hash matches.
    /// </summary>
    Task<PythonEnvironment> EnsureReadyAsync(
        string envName,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken ct = default);

    /// <summary>Return the registered spec for a name, or null if unknown.</summary>
    PythonEnvironmentSpec? GetSpec(string envName);

    /// <summary>
    /// Return the on-disk path of a registered environment without checking
    /// whether it is installed or ready. Throws InvalidOperationException if
    /// the environment name is unknown.
    /// </summary>
    string GetEnvironmentPath(string envName);

    /// <summary>List every registered environment and its current state.</summary>
    Task<IReadOnlyList<PythonEnvironmentStatus>> ListAsync(CancellationToken ct = default);

    /// <summary>Check without performing any installation.</summary>
    bool IsReady(string envName);
}
