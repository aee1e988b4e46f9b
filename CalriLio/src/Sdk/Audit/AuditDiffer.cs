using CalriLio.Abstractions;

namespace CalriLio.Sdk.Audit;

/// <summary>
/// v0.15: pairwise diff over two tamper-evident audit reads (ADR 0196 §9).
/// </summary>
/// <remarks>
/// <para>
/// <b>What a diff is.</b> ChainHash is per-entry (sequence + previous hash), so a
/// byte-for-byte chain comparison between two reads only lines up at index 0 — any
/// earlier insertion, removal, or tamper makes <i>every</i> later entry mismatch.
/// The differ therefore aligns semantically — a local two-pointer walk where rows
/// match on <c>{toolName, elementKey}</c> (the operation identity: the same click at
/// the same element). Paired rows become
/// <see cref="AuditDiffKind.Unchanged"/> / <see cref="AuditDiffKind.Changed"/>
/// (<c>ok</c> or <c>detail</c> differs), and unmatched rows become <see cref="AuditDiffRow"/>
/// <see cref="AuditDiffKind.Added"/> / <see cref="AuditDiffKind.Removed"/>.
/// </para>
/// <para>
/// <b>Chain-broken inputs.</b> <see cref="JsonlAuditReader.SearchAsync"/> returns
/// <see cref="AuditReadResult"/> with <see cref="AuditEntryView.Verified"/> false
/// on tampered rows. The differ does NOT special-case broken entries — they are
/// data the operator still wants to see. It falls through to the same alignment.
/// <see cref="AuditReadResult.ChainOk"/> being false on <i>either</i> side is the
/// UI's job to flag.
/// </para>
/// <para>
/// <b>Pure and deterministic.</b> No I/O, no clock. Same two reads always produce
/// the same diff.
/// </para>
/// </remarks>
public static class AuditDiffer
{
    /// <summary>
    /// Align <paramref name="left"/> (A) and <paramref name="right"/> (B) and return
    /// a per-row diff. Output ordering follows A's order, with B-only rows spliced in
    /// at the position where they were absent (Added). Stable across calls.
    /// </summary>
    public static IReadOnlyList<AuditDiffRow> Diff(AuditReadResult left, AuditReadResult right)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);

        var rows = new List<AuditDiffRow>();
        var a = left.Entries;
        var b = right.Entries;

        // Two-pointer semantic walk. At each step:
        //   - if the heads share an identity key, emit Unchanged or Changed.
        //   - else look ahead on each side for the next aligned key. If B's key
        //     appears later in A, everything before it is A-only (Removed). If A's
        //     key appears later in B, everything before it is B-only (Added).
        //     If neither side has a match, emit the heads as a Changed pair and
        //     advance both pointers.
        var i = 0;
        var j = 0;
        while (i < a.Count && j < b.Count)
        {
            var x = a[i];
            var y = b[j];
            // Identity is ToolName plus ElementKey only; Ok and Detail decide whether a matched
            // pair is Unchanged or Changed.
            if (KeyMatches(x, y))
            {
                rows.Add(DetailDiffers(x.Entry, y.Entry)
                    ? new AuditDiffRow(AuditDiffKind.Changed, x, y)
                    : new AuditDiffRow(AuditDiffKind.Unchanged, x, y));
                i++;
                j++;
                continue;
            }

            // Look ahead. Prefer the shorter skip; on a tie the A-only rows are
            // emitted as Removed first.
            int? aheadOnA = IndexOf(a, i + 1, y);
            int? aheadOnB = IndexOf(b, j + 1, x);

            // The skip lengths are compared; for example with B's head at A[i+1] and A's head at
            // B[j+3], one Removed row is emitted rather than three Added rows. Equal lengths go to
            // Removed.
            if (aheadOnA.HasValue && (!aheadOnB.HasValue || aheadOnA.Value - i <= aheadOnB.Value - j))
            {
                for (var k = i; k < aheadOnA.Value; k++)
                    rows.Add(new AuditDiffRow(AuditDiffKind.Removed, a[k], null));
                i = aheadOnA.Value;
                continue;
            }

            if (aheadOnB.HasValue)
            {
                for (var k = j; k < aheadOnB.Value; k++)
                    rows.Add(new AuditDiffRow(AuditDiffKind.Added, null, b[k]));
                j = aheadOnB.Value;
                continue;
            }

            // No semantic alignment either side: pair the heads as Changed and
            // move both pointers. This is the cheap, deterministic resolution.
            rows.Add(new AuditDiffRow(AuditDiffKind.Changed, x, y));
            i++;
            j++;
        }

        // Drain whichever side still has rows. An A-only row at the tail of A is
        // Removed. A B-only row at the tail of B is Added.
        while (i < a.Count) rows.Add(new AuditDiffRow(AuditDiffKind.Removed, a[i++], null));
        while (j < b.Count) rows.Add(new AuditDiffRow(AuditDiffKind.Added, null, b[j++]));

        return rows;
    }

    private static bool KeyMatches(AuditEntryView x, AuditEntryView y) =>
        string.Equals(x.Entry.ToolName, y.Entry.ToolName, StringComparison.Ordinal)
        && string.Equals(x.Entry.ElementKey, y.Entry.ElementKey, StringComparison.Ordinal);

    private static bool DetailDiffers(AppUseAuditEntry x, AppUseAuditEntry y) =>
        x.Ok != y.Ok
        || !string.Equals(x.Detail, y.Detail, StringComparison.Ordinal);

    /// <summary>
    /// Linear scan from from; with the outer walk the differ is quadratic in the worst case.
    /// </summary>
    private static int? IndexOf(IReadOnlyList<AuditEntryView> list, int from, AuditEntryView target)
    {
        for (var k = from; k < list.Count; k++)
            if (KeyMatches(list[k], target)) return k;
        return null;
    }
}
