using System.Text.Json;

namespace CalriLio.Abstractions.Hub;

/// <summary>
/// Partial overlay of storage settings for one (direction, source) coordinate.
/// <see langword="null"/> leaves the default in place; non-null replaces.
/// </summary>
public sealed record StorageRule
{
    public bool? Enabled { get; init; }
    public IReadOnlyList<string>? Directions { get; init; }
    public IReadOnlyList<string>? Sources { get; init; }
    public DetailMode? Detail { get; init; }
    public int? DetailCapBytes { get; init; }
    public int? RetentionDays { get; init; }
    public int? MaxSizeMb { get; init; }
    public int? MaxRows { get; init; }
    public IReadOnlyList<string>? ToolAllow { get; init; }
    public IReadOnlyList<string>? ToolDeny { get; init; }
}

/// <summary>Resolved settings for one (direction, source, tool) triple.</summary>
public sealed record EffectiveRule(
    bool Enabled,
    IReadOnlySet<string> Directions,
    IReadOnlySet<string> Sources,
    DetailMode Detail,
    int DetailCapBytes,
    int RetentionDays,
    int? MaxSizeMb,
    int? MaxRows,
    IReadOnlyList<string> ToolAllow,
    IReadOnlyList<string> ToolDeny)
{
    /// <summary>
    /// True iff <paramref name="direction"/> + <paramref name="source"/> + <paramref name="toolName"/>
    /// clears the enabled check, direction filter, source filter, and tool filter
    /// (allow-empty-means-all + deny wins).
    /// </summary>
    public bool Allows(string direction, string source, string toolName)
    {
        if (!Enabled)
        {
            return false;
        }

        if (!Directions.Contains(direction))
        {
            return false;
        }

        if (!Sources.Contains(source))
        {
            return false;
        }

        // An empty allow list lets every tool name through to the deny check.
        if (ToolAllow.Count > 0 && !ToolAllow.Any(p => MatchTool(p, toolName)))
        {
            return false;
        }

        // Deny runs after allow, so a name matching both lists is rejected.
        if (ToolDeny.Count > 0 && ToolDeny.Any(p => MatchTool(p, toolName)))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Glob pattern matcher used by rule tool filters. Three shapes: exact string,
    /// trailing <c>.*</c>, or lone <c>*</c>.
    /// </summary>
    public static bool MatchTool(string pattern, string toolName)
    {
        // A null or empty pattern never matches, so such an entry adds nothing to either list.
        if (string.IsNullOrEmpty(pattern))
        {
            return false;
        }

        if (pattern == "*")
        {
            return true;
        }

        if (pattern.EndsWith(".*", StringComparison.Ordinal))
        {
            // Only the star is dropped, so the prefix keeps its dot: "fs.*" gives "fs.", which
            // matches "fs.read" but not "fs" or "fsx".
            string prefix = pattern[..^1];
            return toolName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        // Any other star, such as "a*", is compared literally.
        return string.Equals(pattern, toolName, StringComparison.OrdinalIgnoreCase);
    }
}
