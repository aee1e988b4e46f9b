namespace GalteVex.V2.Training;

/// <summary>
/// Takes a snapshot before a lesson's first autofill and restores it on undo.
/// </summary>
public interface ITrainingUndoProvider
{
    /// <summary>The snapshot id, or null when none was taken.</summary>
    Task<string?> SnapshotAsync();

    Task<bool> RestoreSnapshotAsync(string id);
}
