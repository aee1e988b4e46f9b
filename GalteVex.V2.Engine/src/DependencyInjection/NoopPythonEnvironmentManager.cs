/*
 * Keeps an in-memory, case-insensitive table of Python environment specs and derives each
 * environment's folder under the shared storage root, without creating or checking anything on
 * disk. Register fills the table, while EnsureReadyAsync, GetSpec and ListAsync read it, and
 * EnsureReadyAsync throws for unregistered names.
 */
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Engine.Python;

namespace GalteVex.V2.Engine.DependencyInjection;

/// <summary>
/// Default no-op implementation of <see cref="IPythonEnvironmentManager"/>.
/// Registered by default so dependent services resolve; environments are never reported as ready.
/// </summary>
internal sealed class NoopPythonEnvironmentManager : IPythonEnvironmentManager
{
    private readonly ISharedStorage _storage;
    private readonly Dictionary<string, PythonEnvironmentSpec> _specs;

    public NoopPythonEnvironmentManager(ISharedStorage storage)
    {
        _storage = storage;
        // Names match regardless of case, so registering "Tools" and then "tools" replaces the
        // first spec.
        _specs = new Dictionary<string, PythonEnvironmentSpec>(StringComparer.OrdinalIgnoreCase);
    }

    public void Register(PythonEnvironmentSpec spec)
    {
        // Assigning through the indexer overwrites any earlier spec with the same name instead of
        // throwing.
        _specs[spec.EnvName] = spec;
    }

    public Task<PythonEnvironment> EnsureReadyAsync(
        string envName,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken ct = default)
    {
        var spec = GetSpec(envName) ?? throw new InvalidOperationException($"Python environment '{envName}' is not registered.");
        var envPath = GetEnvironmentPath(envName);
        // The executable path sits directly inside the environment folder, such as
        // root/python/envs/ml/python outside Windows, and nothing confirms the file exists.
        var pythonExecutable = Path.Combine(envPath, OperatingSystem.IsWindows() ? "python.exe" : "python");

        return Task.FromResult(new PythonEnvironment(envName, spec.PythonVersion, envPath, pythonExecutable));
    }

    public PythonEnvironmentSpec? GetSpec(string envName)
    {
        return _specs.TryGetValue(envName, out var spec) ? spec : null;
    }

    public string GetEnvironmentPath(string envName)
    {
        return Path.Combine(_storage.Root, "python", "envs", envName);
    }

    public bool IsReady(string envName)
    {
        return false;
    }

    public Task<IReadOnlyList<PythonEnvironmentStatus>> ListAsync(CancellationToken ct = default)
    {
        // Reports one not-ready entry per registered name.
        return Task.FromResult<IReadOnlyList<PythonEnvironmentStatus>>(
            _specs.Keys.Select(name => new PythonEnvironmentStatus(
                name,
                GetEnvironmentPath(name),
                false,
                "Python runtime package not registered.")).ToList());
    }
}
