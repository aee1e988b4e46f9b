namespace CalriLio.Abstractions;

/// <summary>
/// Per-element enrichment supplied by a discovery adapter. The expectation
/// events and inferred validation merge onto the matching <see cref="AppElement"/>.
/// </summary>
public sealed record AppElementEnrichment(
    string Key,
    IReadOnlyList<string>? Events,
    string? Validation);

/// <summary>Host-supplied enrichment merged onto the declared spec before projection.</summary>
public sealed record AppSpecEnrichment(IReadOnlyList<AppElementEnrichment> Elements)
{
    public static AppSpecEnrichment Empty { get; } = new(Array.Empty<AppElementEnrichment>());
}

public sealed partial record AppSpec
{
    /// <summary>
    /// Applies discovery enrichment (key → expectation events, inferred
    /// validation). Declared metadata wins: a non-empty declared
    /// <see cref="AppElement.Events"/> list and a declared
    /// <see cref="AppElement.Validation"/> are never overwritten.
    /// </summary>
    public AppSpec WithEnrichment(AppSpecEnrichment? enrichment)
    {
        // Returns this same instance, not a copy.
        if (enrichment is null || enrichment.Elements.Count == 0) return this;
        var byKey = new Dictionary<string, AppElementEnrichment>(StringComparer.Ordinal);
        // Null entries and empty keys are skipped. With duplicate keys, the last entry wins.
        foreach (var e in enrichment.Elements)
            if (e is not null && !string.IsNullOrEmpty(e.Key)) byKey[e.Key] = e;

        var elements = Elements.Select(el =>
        {
            if (!byKey.TryGetValue(el.Key, out var hint)) return el;
            // A declared non-empty Events list wins. Otherwise the hint's events are used, or the
            // declared value if the hint has none. Whitespace-only Validation counts as undeclared
            // and is replaced, even by a null hint.
            return el with
            {
                Events = el.Events is { Count: > 0 } ? el.Events : hint.Events ?? el.Events,
                Validation = string.IsNullOrWhiteSpace(el.Validation) ? hint.Validation : el.Validation
            };
        }).ToList();
        return this with { Elements = elements };
    }
}
