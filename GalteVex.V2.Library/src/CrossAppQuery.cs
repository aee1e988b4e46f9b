using GalteVex.V2.Classification;
using GalteVex.V2.Retrieval;

namespace GalteVex.V2.Library;

/// <summary>
/// One attribute/value predicate of a <see cref="CrossAppQuery"/>, e.g.
/// <c>STYLE = literary</c>.
/// </summary>
public sealed record FacetPredicate(string AspectId, string Value);

/// <summary>
/// The attribute/value query description for cross-application lookup:
/// <em>which data items hold attribute A with value V, across the whole data pool?</em>
///
/// <para>
/// <c>Facets</c> and <c>ConfirmedOnly</c> describe the attribute conditions;
/// <see cref="Text"/> is optional free text, and <see cref="Filter"/> is an
/// optional retrieval filter.
/// </para>
/// </summary>
/// <param name="Facets">
/// The attribute/value predicates. May be empty.
/// </param>
/// <param name="Text">
/// Optional free text; <see langword="null"/> when the query is attribute-only.
/// </param>
public sealed record CrossAppQuery(
    IReadOnlyList<FacetPredicate> Facets,
    string? Text = null,
    int TopK = 20,
    bool ConfirmedOnly = false,
    RetrievalFilter? Filter = null,
    bool BrowseAll = false)
{
    /// <summary>Single-predicate convenience: <c>{ aspectId, value }</c>.</summary>
    public static CrossAppQuery ForAspect(string aspectId, string value, int topK = 20)
        => new(new[] { new FacetPredicate(aspectId, value) }, null, topK);
}

/// <summary>One cross-application hit. (<c>ScoreBreakdown</c> is defined in
/// <c>GalteVex.V2.Retrieval</c>.)</summary>
public sealed record CrossAppQueryHit(
    string SourceApp,
    string DocumentId,
    CrossAppExposure Exposure,
    IReadOnlyList<string> MatchedAspects,
    ScoreBreakdown Score,
    IReadOnlyList<AspectValue> Aspects);
