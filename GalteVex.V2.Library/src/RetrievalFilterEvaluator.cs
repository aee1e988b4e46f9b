using GalteVex.V2.Classification;

namespace GalteVex.V2.Library;

/// <summary>
/// Applies a <see cref="RetrievalFilter"/> to one item's classification aspect values and, when
/// present, its pinned status. The include semantics are the contract's: within one
/// aspect a condition is an OR over its listed values, across aspects it is an AND, exclude
/// removes regardless, confirmed-only requires at least one trusted value.
///
/// Pure and UI-free so the apps any assistant asks can share one definition of
/// "matches" instead of each re-implementing facet logic. An empty filter passes everything — the
/// default-open rule that keeps a never-classified item visible to non-placed intents.
/// </summary>
public static class RetrievalFilterEvaluator
{
    public static bool Passes(RetrievalFilter filter, IReadOnlyList<AspectValue> aspects, bool pinned)
    {
        // A null or empty filter passes everything, including items with no aspects.
        if (filter is null || filter.IsEmpty) return true;
        // Checked before any aspect work. An unpinned item fails pinned-only regardless of its
        // classification.
        if (filter.PinnedOnly && !pinned) return false;
        // A null aspect list is treated as empty. Any include condition then fails, and exclude
        // conditions never match.
        aspects ??= [];

        foreach (var cond in filter.Include)
            if (!Matches(aspects, cond)) return false;
        foreach (var cond in filter.Exclude)
            if (Matches(aspects, cond)) return false;
        // A single confirmed or user-added value on any aspect satisfies this check, even if it is
        // not an aspect named in the filter.
        if (filter.ConfirmedOnly && !aspects.Any(a => a.Confirmed || a.UserAdded)) return false;
        return true;
    }

    private static bool Matches(IReadOnlyList<AspectValue> aspects, FacetCondition cond)
    {
        var aspect = aspects.FirstOrDefault(a =>
            string.Equals(a.AspectId, cond.AspectId, StringComparison.OrdinalIgnoreCase));
        // Only the first aspect with a matching id is examined. A missing aspect fails an include
        // and does not trigger an exclude.
        if (aspect is null) return false;
        // OR within the condition: any of its values present on the item satisfies the condition.
        return aspect.Values.Any(v => cond.Values.Any(w =>
            string.Equals(v, w, StringComparison.OrdinalIgnoreCase)));
    }
}
