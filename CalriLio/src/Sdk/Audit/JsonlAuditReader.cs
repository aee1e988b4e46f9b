using System.Text.Json;
using CalriLio.Abstractions;

namespace CalriLio.Sdk.Audit;

/// <summary>
/// v0.15 audit reader (ADR 0196 §9). Reads the on-disk JSONL chain that
/// <see cref="JsonlAuditSink"/> writes, normalises each row through a typed
/// view, and recomputes the prev→hash chain using the persisted HMAC key from
/// <see cref="AppUseAuditKeyVault"/>. Every UI surface (tail / search) calls
/// into this class rather than parsing the JSONL itself.
/// </summary>
/// <remarks>
/// <para>
/// <b>Why this exists.</b> The audit console needs Verified/chainBroken per row
/// and search by element/tool/time-window — all pre-computed by the SDK so any
/// UI consumer gets the same answer.
/// </para>
/// <para>
/// <b>Truncation safety.</b> A line that fails to deserialise is silently
/// skipped — a crash mid-write can leave a partial trailing line. Keeping the
/// tail visible while flagging the chain break downstream is the right UX.
/// </para>
/// <para>
/// <b>Tamper detection.</b> Recomputing the HMAC-SHA256 chain is the same
/// operation the original writer did, with the same key. A change to a row's
/// content breaks the chain at that row; a change to its <c>prevHash</c> is
/// reported as a link mismatch. <see cref="AuditReadResult.BrokenAt"/> reports
/// the FIRST broken index; <see cref="AuditReadResult.ChainOk"/> is false if
/// ANY row's chain is broken.
/// </para>
/// </remarks>
public sealed class JsonlAuditReader
{
    private readonly string _rootDir;
    private readonly byte[] _hmacKey;

    public JsonlAuditReader(string rootDir, byte[]? hmacKey = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDir);
        _rootDir = rootDir;
        _hmacKey = hmacKey ?? AppUseAuditKeyVault.GetOrCreate(_rootDir);
    }

    /// <summary>
    /// Read every day and return the latest <paramref name="max"/> rows
    /// (1-500, default 100). The chain is verified over all rows before trimming.
    /// </summary>
    public async Task<AuditReadResult> TailAsync(int max, CancellationToken ct = default)
    {
        // For example, max 0 gives 100, max 900 gives 500 and max 42 stays 42.
        var cap = max <= 0 ? 100 : Math.Min(max, 500);
        var raw = await ReadAllAsync(ct).ConfigureAwait(false);
        var verified = Verify(raw);
        if (verified.Entries.Count <= cap) return verified;

        // Truncate to the bounded suffix (the latest <cap> rows).
        var trimmed = verified.Entries.Skip(verified.Entries.Count - cap).ToList();
        // BrokenAt is moved to the trimmed window: with 600 rows, cap 500 and a break at 550 it
        // becomes 450; a break before index 100 becomes null while ChainOk stays false.
        var brokenAt = verified.BrokenAt.HasValue && verified.BrokenAt.Value < verified.Entries.Count - cap
            ? (int?)null
            : (verified.BrokenAt.HasValue ? verified.BrokenAt.Value - (verified.Entries.Count - cap) : (int?)null);
        return new AuditReadResult(trimmed, verified.ChainOk, brokenAt);
    }

    /// <summary>
    /// Search across every day. Filters are AND-combined; pass <see langword="null"/> /
    /// <see langword="default"/> to skip a dimension. Returns up to
    /// <paramref name="max"/> rows (1-500, default 100). The chain is still
    /// verified end-to-end — broken rows are returned with
    /// <see cref="AuditEntryView.Verified"/> = false.
    /// </summary>
    public async Task<AuditReadResult> SearchAsync(string? elementKey, string? toolName, DateTimeOffset? fromUtc, DateTimeOffset? toUtc, int max, CancellationToken ct = default)
    {
        var cap = max <= 0 ? 100 : Math.Min(max, 500);
        var raw = await ReadAllAsync(ct).ConfigureAwait(false);
        var verified = Verify(raw);

        // Matches are taken in order from the oldest row, so a capped search returns the earliest
        // matches, not the latest.
        var matched = new List<AuditEntryView>(cap);
        for (var i = 0; i < verified.Entries.Count; i++)
        {
            var v = verified.Entries[i];
            var e = v.Entry;
            if (toolName is not null && !string.Equals(e.ToolName, toolName, StringComparison.Ordinal)) continue;
            if (elementKey is not null && !string.Equals(e.ElementKey, elementKey, StringComparison.Ordinal)) continue;
            // Both bounds are inclusive.
            if (fromUtc.HasValue && e.At < fromUtc.Value) continue;
            if (toUtc.HasValue && e.At > toUtc.Value) continue;
            matched.Add(v);
            if (matched.Count >= cap) break;
        }
        // ChainOk and BrokenAt describe the whole chain, and BrokenAt indexes the full list, not
        // matched.
        return new AuditReadResult(matched, verified.ChainOk, verified.BrokenAt);
    }

    private async Task<List<AppUseAuditEntry>> ReadAllAsync(CancellationToken ct)
    {
        var entries = new List<AppUseAuditEntry>();
        if (!Directory.Exists(_rootDir)) return entries;

        var dayDirs = Directory.EnumerateDirectories(_rootDir)
            .Select(d => (Path: d, Name: Path.GetFileName(d)))
            .Where(t => DateTime.TryParse(t.Name, out _))
            .OrderBy(t => t.Name, StringComparer.Ordinal); // ISO date → lexicographic order = chronological

        foreach (var (dirPath, _) in dayDirs)
        {
            ct.ThrowIfCancellationRequested();
            var file = Path.Combine(dirPath, "audit.jsonl");
            if (!File.Exists(file)) continue;

            using var reader = new StreamReader(file);
            string? line;
            while ((line = await reader.ReadLineAsync(ct).ConfigureAwait(false)) is not null)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                try
                {
                    // Rows are read with the same options used to rebuild the hash input, so the
                    // property names in the file and in the hash match.
                    var entry = JsonSerializer.Deserialize<AppUseAuditEntry>(line, CanonicalJson);
                    if (entry is not null) entries.Add(entry);
                }
                catch (JsonException)
                {
                    // Truncated or malformed line — skip.
                }
            }
        }
        return entries;
    }

    private AuditReadResult Verify(IReadOnlyList<AppUseAuditEntry> entries)
    {
        var views = new List<AuditEntryView>(entries.Count);
        // ADR 0196 §9 — first row's PrevHash is 64 zeros (no predecessor).
        var prev = new string('0', 64);
        int? brokenAt = null;
        for (var i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            // Recompute hash with the same canonical-JSON rule JsonlAuditSink used:
            // the hash is computed over the entry WITHOUT the ChainHash field
            // (the field that holds the very hash we're recomputing). We rebuild
            // the canonical form by stripping ChainHash to empty string.
            var canonical = JsonSerializer.Serialize(e with { ChainHash = string.Empty }, CanonicalJson);
            var expected = JsonlAuditSink.ComputeChainHash(_hmacKey, prev, canonical);
            var linkedOk = string.Equals(expected, e.ChainHash, StringComparison.Ordinal) &&
                           string.Equals(prev, e.PrevHash, StringComparison.Ordinal);
            string? err = null;
            if (!linkedOk)
            {
                // The error names prevHash when the link is wrong, even if the hash is wrong too.
                err = (string.Equals(prev, e.PrevHash, StringComparison.Ordinal))
                    ? "chainHash mismatch"
                    : "prevHash mismatch";
                // Only the first break is kept, but each later row is still checked and flagged.
                brokenAt ??= i;
            }
            views.Add(new AuditEntryView(i, e, linkedOk, err));
            // The next row is chained to the stored hash, not the recomputed one, so one changed
            // row marks only itself unless its successor's link is also wrong.
            prev = e.ChainHash;
        }
        return new AuditReadResult(views, brokenAt is null, brokenAt);
    }

    // Canonical encoder options; pinned so the hash input stays stable.
    private static readonly JsonSerializerOptions CanonicalJson = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
}
