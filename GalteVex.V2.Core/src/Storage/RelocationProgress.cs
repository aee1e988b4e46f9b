namespace GalteVex.V2.Core.Storage;

/// <summary>
/// Progress event reported while the storage folder is being relocated.
/// </summary>
public sealed record RelocationProgress(
    RelocationStage Stage,
    long            CopiedBytes,
    long            TotalBytes,
    string          CurrentItem);
