namespace GalteVex.V2.Classification;

// Pure (no LLM, no I/O) edits to a stored DocumentClassification for the user-review flows:
//  - Confirm: flag an existing (e.g., AI-suggested) value as user-asserted, adding it if missing.
//  - AddCustom: add a value the AI missed, flagging it and flagging the aspect UserAdded.
//  - Reject: soft-delete — remove the value from the base and record it in `rejected` so it
//    stays excluded from re-extraction (ClassificationMerge.DropRejected).
public static class ClassificationReview
{
    public static DocumentClassification Confirm(DocumentClassification c, string aspectId, string value)
        => UpsertUserValue(c, aspectId, value, AspectValueSource.UserConfirmed);

    public static DocumentClassification AddCustom(DocumentClassification c, string aspectId, string value)
        => UpsertUserValue(c, aspectId, value, AspectValueSource.UserAdded);

    // Replace an aspect's whole user-asserted selection: the multi-select save path. The final
    // checkbox set wins (blanks dropped, trimmed, case-insensitive dedup keeping the first occurrence).
    // The aspect is marked confirmed with the given Source, and any rejection of a saved value is lifted.
    // Emptying the set drops the aspect so nothing user-asserted lingers.
    public static DocumentClassification SetValues(
        DocumentClassification c, string aspectId, IReadOnlyList<string> values,
        AspectValueSource source = AspectValueSource.UserEdited)
    {
        // For example, [" A ", "a", ""] becomes ["A"].
        var cleaned = values
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Select(v => v.Trim())
            .Distinct(Cmp)
            .ToList();
        if (cleaned.Count == 0)
            return WithoutAspect(c, aspectId);

        var existing = c[aspectId];
        // UserAdded is sticky. Once an aspect is user-added, a later save with another source
        // never clears it.
        var updated = (existing ?? new AspectValue(aspectId, Array.Empty<string>(), 1.0))
            with { Values = cleaned, Source = source, Confirmed = true, UserAdded = source == AspectValueSource.UserAdded || (existing?.UserAdded ?? false) };
        var next = WithAspect(c, updated);
        // Each saved value has its tombstone lifted, so saving a previously rejected value
        // reinstates it.
        foreach (var v in cleaned)
            next = Unreject(next, aspectId, v);
        return next;
    }

    // Soft-delete a value: drop it from the aspect (removing the whole aspect if it would be left
    // empty) and record a tombstone so the merge path never re-applies it.
    public static DocumentClassification Reject(
        DocumentClassification c, string aspectId, string value, DateTimeOffset? now = null)
    {
        // The tombstone is recorded even when the aspect or value is absent, so a value can be
        // blocked before AI ever produces it.
        var existing = c[aspectId];
        if (existing is not null)
        {
            var remaining = existing.Values.Where(v => !Eq(v, value)).ToList();
            c = remaining.Count > 0
                ? WithAspect(c, existing with { Values = remaining })
                : WithoutAspect(c, aspectId);
        }

        // Any earlier tombstone for the same pair is replaced, so there is at most one per
        // aspect/value, carrying the latest time.
        var rejected = c.Rejected.Where(r => !Eq(r.AspectId, aspectId) || !Eq(r.Value, value)).ToList();
        rejected.Add(new RejectedAspectValue(aspectId, value, now ?? DateTimeOffset.UtcNow));
        return c with { Rejected = rejected };
    }

    private static DocumentClassification UpsertUserValue(
        DocumentClassification c, string aspectId, string value, AspectValueSource source)
    {
        // A null or blank value leaves the classification unchanged.
        var trimmed = (value ?? string.Empty).Trim();
        if (trimmed.Length == 0)
            return c;

        var existing = c[aspectId];
        var values = existing?.Values.ToList() ?? new List<string>();
        // If the value is already present in another casing, the stored casing is kept.
        if (!values.Any(v => Eq(v, trimmed)))
            values.Add(trimmed);

        var updated = (existing ?? new AspectValue(aspectId, Array.Empty<string>(), 1.0))
            with { Values = values, Source = source, Confirmed = true, UserAdded = source == AspectValueSource.UserAdded || (existing?.UserAdded ?? false) };
        // Explicitly choosing a value lifts any prior rejection of it — this is the un-reject path.
        return Unreject(WithAspect(c, updated), aspectId, trimmed);
    }

    // Each edit assigns a fresh Aspects or Rejected list so the result never shares a list with the input.
    private static DocumentClassification WithAspect(DocumentClassification c, AspectValue updated) =>
        c with { Aspects = c.Aspects.Where(a => !Eq(a.AspectId, updated.AspectId)).Append(updated).ToList() };

    /// <summary>
    /// Removes every entry for the aspect id, case-insensitively. WithAspect relies on this and
    /// then appends, so an edited aspect moves to the end of the list.
    /// </summary>
    private static DocumentClassification WithoutAspect(DocumentClassification c, string aspectId) =>
        c with { Aspects = c.Aspects.Where(a => !Eq(a.AspectId, aspectId)).ToList() };

    private static DocumentClassification Unreject(DocumentClassification c, string aspectId, string value)
    {
        if (c.Rejected.Count == 0)
            return c;
        var kept = c.Rejected.Where(r => !Eq(r.AspectId, aspectId) || !Eq(r.Value, value)).ToList();
        // Returns the same instance when no tombstone matched, so callers can detect a no-op by
        // reference.
        return kept.Count == c.Rejected.Count ? c : c with { Rejected = kept };
    }

    private static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static readonly StringComparer Cmp = StringComparer.OrdinalIgnoreCase;
}
