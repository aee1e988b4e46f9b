namespace GalteVex.V2.Core.Storage;

/// <summary>
/// A service that must release its files (e.g. stop a child process) before the cache root is copied.
/// </summary>
public interface IStorageRelocationParticipant
{
    Task PrepareForRelocationAsync(CancellationToken ct = default);
}
