namespace GalteVex.V2.Core.Storage;

/// <summary>
/// Records metadata events (<see cref="FileProvenanceEvent"/>) about files an app writes.
/// </summary>
public interface IFileProvenanceRecorder
{
    string AppId { get; }

    ValueTask RecordAsync(FileProvenanceEvent e, CancellationToken ct = default);
}
