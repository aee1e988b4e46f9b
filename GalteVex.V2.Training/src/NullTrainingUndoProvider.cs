/*
 * Undo provider with no snapshots: capture yields null, and restore always returns false.
 */
using System.Threading.Tasks;

namespace GalteVex.V2.Training;

public sealed class NullTrainingUndoProvider : ITrainingUndoProvider
{
    public Task<string?> SnapshotAsync() => Task.FromResult<string?>(null);
    public Task<bool> RestoreSnapshotAsync(string id) => Task.FromResult(false);
}
