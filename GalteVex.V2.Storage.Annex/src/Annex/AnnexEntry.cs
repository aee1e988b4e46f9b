using GalteVex.V2.Core.Storage;

namespace GalteVex.V2.Storage.Annex;

/// <summary>One file's provenance record in an app's annex: who made it where, what was last done, how often it is used.</summary>
public sealed record AnnexEntry
{
    public string Path { get; init; } = "";
    public string Name { get; init; } = "";
    public ProvenanceFileKind Kind { get; init; }
    public string AppId { get; init; } = "";
    public string DeviceId { get; init; } = "";
    public string DeviceName { get; init; } = "";
    public string Actor { get; init; } = "";
    public string? Purpose { get; init; }
    public string? Category { get; init; }
    public string? ItemId { get; init; }
    public long? SizeBytes { get; init; }
    public DateTimeOffset CreatedUtc { get; init; }
    public DateTimeOffset ModifiedUtc { get; init; }
    public DateTimeOffset LastAccessUtc { get; init; }
    /// <summary>How many times the file was opened.</summary>
    public int AccessCount { get; init; }
    public DateTimeOffset? DeletedUtc { get; init; }
    public string LastVerb { get; init; } = "";
    /// <summary>Accesses per UTC day over the recent window, oldest first.</summary>
    public IReadOnlyList<AccessBucket> RecentAccess { get; init; } = [];
}
