using GalteVex.V2.Core.Engine;

namespace GalteVex.V2.Classification;

// Pure (no LLM, no I/O) merge logic, invoked only on an explicit (re)classify of a row that
// already has a classification stored. Two distinct merges, kept deliberately separate:
//
//  1. User-asserted aspects WIN over a fresh AI value for the same aspect. A manual tag (or a
//     value the user confirmed / added as custom) is ground truth that survives reclassification.
//     AI-derived aspects refresh and silently replace their prior value, not additive history.
//  2. Reject is SOFT-DELETE + block list (never hard-delete): the value is stored in `rejected`, so
//     a later fresh AI pass can't resurrect it, but the tombstone can be reviewed/reinstated
//     to restore it as a suggestion.
public static class ClassificationMerge
{
    /// <summary>
    /// Works per aspect id, case-insensitively. A user-asserted aspect replaces the fresh AI aspect
    /// wholesale, with no per-value merge. Result order is the surviving AI aspects first, then the
    /// user ones.
    /// </summary>
    public static IReadOnlyList<AspectValue> MergeUserAspects(
        IReadOnlyList<AspectValue> existing, IReadOnlyList<AspectValue> freshAi)
    {
        var userKept = existing.Where(a => a.IsUserAsserted).ToList();
        // Returns the freshAi instance itself when nothing is user-asserted.
        if (userKept.Count == 0) return freshAi;

        var keptIds = userKept.Select(a => a.AspectId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return freshAi.Where(a => !keptIds.Contains(a.AspectId)).Concat(userKept).ToList();
    }

    public static IReadOnlyList<AspectValue> DropRejected(
        IReadOnlyList<AspectValue> values, IReadOnlyList<RejectedAspectValue>? rejected)
    {
        // With no rejections, the input list is returned unchanged.
        if (rejected is null || rejected.Count == 0) return values;

        var blocked = rejected
            .GroupBy(r => r.AspectId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Select(r => r.Value).ToHashSet(StringComparer.OrdinalIgnoreCase),
                StringComparer.OrdinalIgnoreCase);

        var result = new List<AspectValue>(values.Count);
        foreach (var a in values)
        {
            // User-asserted aspects are exempt from the block list.
            if (a.IsUserAsserted || !blocked.TryGetValue(a.AspectId, out var block))
            {
                result.Add(a);
                continue;
            }

            // Values are compared case-insensitively, so rejecting "Tax" also blocks "tax".
            var kept = a.Values.Where(v => !block.Contains(v)).ToList();
            // The original record is reused when nothing was removed.
            if (kept.Count == a.Values.Count) result.Add(a);      // nothing matched the block list
            else if (kept.Count > 0) result.Add(a with { Values = kept });   // drop only the blocked slice
            // else: AI only produced blocked values → omit the aspect entirely.
        }
        return result;
    }

    // The single reconciliation callers should use on an explicit re-run: apply the block list
    // to the fresh AI pass first, then let user assertions win on top.
    public static IReadOnlyList<AspectValue> Reconcile(
        IReadOnlyList<AspectValue> existing, IReadOnlyList<AspectValue> freshAi,
        IReadOnlyList<RejectedAspectValue>? rejected)
        => MergeUserAspects(existing, DropRejected(freshAi, rejected));

    // true ⇒ the existing classification is current (same model route + aspect-schema revision).
    public static bool IsUpToDate(DocumentClassification? existing, ModelKey model, int currentSchemaVersion)
        => existing is not null
           && string.Equals(existing.ModelKey, model.ToString(), StringComparison.Ordinal)
           && existing.SchemaVersion == currentSchemaVersion;
}
