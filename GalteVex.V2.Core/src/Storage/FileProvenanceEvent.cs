namespace GalteVex.V2.Core.Storage
{
    /// <summary>
    /// Immutable metadata event for a single file operation.
    /// Record with value-based equality.
    ///
    /// Event descriptor only. Contains NO file content, hash, or
    /// byte-level diff (no payload).
    /// </summary>
    public sealed record FileProvenanceEvent(
        string Path,
        string Name,
        string Verb,
        ProvenanceFileKind Kind = ProvenanceFileKind.UserFile,
        string? Purpose = null,
        string? Category = null,
        long? SizeBytes = null,
        string? ItemId = null,
        string? AppIdOverride = null);
}
