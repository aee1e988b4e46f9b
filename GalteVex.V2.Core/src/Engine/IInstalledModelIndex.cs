namespace GalteVex.V2.Core.Engine;

/// <summary>
/// The shared record of which models are installed on this machine, across runtimes and
/// processes.
/// </summary>
public interface IInstalledModelIndex
{
    event EventHandler? Changed;
    bool IsInstalled(ModelKey key);
    IReadOnlyCollection<InstalledModelEntry> Snapshot();
    Task AddAsync(InstalledModelEntry entry, CancellationToken ct = default);
    Task RemoveAsync(ModelKey key, CancellationToken ct = default);
    /// <summary>Makes the runtime's rows match what its backend reports as present.</summary>
    Task ReconcileRuntimeAsync(string runtimeId, IReadOnlyCollection<InstalledModelEntry> present, CancellationToken ct = default);
}
