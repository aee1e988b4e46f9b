namespace GalteVex.V2.Core.Engine;

/// <summary>
/// One installed model; Source tells how it came (e.g. "pull").
/// </summary>
public sealed record InstalledModelEntry(
    ModelKey Key,
    string RuntimeId,
    DateTime InstalledUtc,
    long SizeBytes,
    string Source);
