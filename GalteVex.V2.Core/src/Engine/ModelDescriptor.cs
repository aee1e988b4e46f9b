/*
 * Holds the catalog and install metadata for one model, set only through init.
 * ModelCapabilityInspector reads Key, DisplayName, FamilyDisplayName, Modalities and Tags from it.
 */
using System;
using System.Collections.Generic;

namespace GalteVex.V2.Core.Engine;

public sealed class ModelDescriptor
{
    public ModelKey   Key               { get; init; }
    /// <summary>
    /// The empty default fails the inspector's whitespace checks, so it never matches a name
    /// heuristic.
    /// </summary>
    public string     DisplayName       { get; init; } = string.Empty;
    public string?    FamilyDisplayName { get; init; }
    public string?    Description       { get; init; }
    public string?    Parameters        { get; init; }
    public string?    Quantization      { get; init; }

    public long? DownloadSizeBytes { get; init; }
    public long? OnDiskSizeBytes   { get; init; }

    /// <summary>
    /// Both lists default to empty arrays. The inspector compares each entry as a whole lowercase
    /// word, so "image" matches and "image-input" does not.
    /// </summary>
    public IReadOnlyList<string> Modalities { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Tags       { get; init; } = Array.Empty<string>();
    public string? License                  { get; init; }
    public string? HomepageUrl              { get; init; }

    public bool      IsInstalled { get; init; }
    public bool      IsActive    { get; init; }
    public DateTime? LastUsedUtc { get; init; }
    public int       CommunityPopularity { get; init; }

    public string? GgufRepo      { get; init; }
    public string? GgufFile      { get; init; }
    public string? GgufSha256    { get; init; }
    public string? MmprojFile    { get; init; }
    public string? MmprojRepo   { get; init; }
    public string? MmprojSha256  { get; init; }
}
