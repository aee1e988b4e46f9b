using System;
using System.Collections.Generic;
using System.Linq;

namespace GalteVex.V2.Library;

/// <summary>One aspect clause: an aspect id and its set of values.</summary>
public sealed record FacetCondition(string AspectId, IReadOnlyList<string> Values)
{
    /// <summary>
    /// An array passed directly is kept as is, not copied.
    /// </summary>
    public static FacetCondition Of(string aspectId, params string[] values) =>
        new(aspectId, values);
}

/// <summary>
/// Structured, caller-controlled retrieval scope:
///  Include:        aspect clauses the version must match.
///  Exclude:        aspect clauses that rule the version out.
///  PinnedOnly:     only versions explicitly pinned by the caller.
///  ConfirmedOnly:  only confirmed versions.
/// </summary>
public sealed record RetrievalFilter(
    IReadOnlyList<FacetCondition> Include,
    IReadOnlyList<FacetCondition> Exclude,
    bool PinnedOnly = false,
    bool ConfirmedOnly = false)
{
    public static readonly RetrievalFilter None =
        new(Array.Empty<FacetCondition>(), Array.Empty<FacetCondition>());

    /// <summary>
    /// A condition with zero values still counts, so such a filter is not empty.
    /// </summary>
    public bool IsEmpty => Include.Count == 0 && Exclude.Count == 0 && !PinnedOnly && !ConfirmedOnly;

    public static RetrievalFilter Require(string aspectId, params string[] values) =>
        new(new[] { FacetCondition.Of(aspectId, values) }, Array.Empty<FacetCondition>());

    /// <summary>
    /// Returns a new filter and leaves this one unchanged; only Exclude is rebuilt, while Include
    /// still refers to the same list.
    /// </summary>
    public RetrievalFilter Excluding(string aspectId, params string[] values) =>
        this with { Exclude = Exclude.Append(FacetCondition.Of(aspectId, values)).ToList() };
}
