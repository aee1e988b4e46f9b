using GalteVex.V2.Classification;

namespace GalteVex.V2.Classification;

/// <summary>
/// Product-agnostic read projection of a document's classification that can be exposed to another
/// application. Carries only the typed <see cref="AspectValue"/>s plus provenance.
/// </summary>
public sealed record CrossAppKnowledgeItem(
    string SourceApp,
    string DocumentId,
    string ModelKey,
    DateTimeOffset ClassifiedUtc,
    int SchemaVersion,
    CrossAppExposure Exposure,
    IReadOnlyList<AspectValue> Aspects)
{
    /// <summary>
    /// Projects this record honouring <paramref name="exposure"/>. For
    /// <see cref="CrossAppExposure.LabelsOnly"/> the projection is restricted to neutral category labels;
    /// otherwise all aspects are carried. The origin app of the classification wins over
    /// <paramref name="sourceApp"/> when it is set.
    /// </summary>
    public static CrossAppKnowledgeItem Project(string sourceApp, DocumentClassification dc, CrossAppExposure exposure)
    {
        // For LabelsOnly, only aspects whose id is a single- or multi-select kind in the catalogues are
        // kept, compared ignoring case; any aspect with an unknown id is dropped. Every other
        // exposure value carries all aspects. Either way a new list is built rather than reusing
        // dc.Aspects.
        var aspects = exposure == CrossAppExposure.LabelsOnly
            ? dc.Aspects.Where(a => SelectAspectIds.Contains(a.AspectId)).ToList()
            : dc.Aspects.ToList();
        // A null, empty or whitespace-only origin app falls back to sourceApp. The requested
        // exposure is recorded as given.
        return new CrossAppKnowledgeItem(
            string.IsNullOrWhiteSpace(dc.OriginApp) ? sourceApp : dc.OriginApp,
            dc.DocumentId,
            dc.ModelKey,
            dc.ClassifiedUtc,
            dc.SchemaVersion,
            exposure,
            aspects);
    }

    /// <summary>
    /// Finds the first aspect with <paramref name="aspectId"/> (ordinal-ignore-case), or null.
    /// </summary>
    public AspectValue? this[string aspectId] =>
        Aspects.FirstOrDefault(a => string.Equals(a.AspectId, aspectId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Aspect-catalogue ids whose value is a neutral label (category/tag) picked from a closed list — the only
    /// thing eligible for <see cref="CrossAppExposure.LabelsOnly"/> sharing.
    /// </summary>
    private static readonly HashSet<string> SelectAspectIds =
        DefaultAspectCatalog.Aspects
            .Concat(StandardAspects.Core)
            .Concat(StandardAspects.Images)
            .Where(a => a.Kind is AspectKind.SingleSelect or AspectKind.MultiSelect)
            .Select(a => a.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
}
