/*
 * Finds PII spans in a string by running each pattern in turn and dropping credit-card candidates
 * whose digits fail the Luhn checksum. It then resolves overlaps so each character belongs to at
 * most one reported entity. Results come back ordered by start offset.
 */
using System.Text.RegularExpressions;

namespace GalteVex.V2.Classification;

/// <summary>
/// Deterministic PII entity scanning. Each match is tagged with a STABLE <see cref="PiiEntity.EntityId"/>
/// so findings reference entity kinds. Credit-card candidates are Luhn-checked. Patterns are
/// source-generated.
/// </summary>
public sealed partial class PiiEntityCatalog
{
    /// <summary>
    /// Array order breaks ties: when two matches share start and length, the stable sort keeps the
    /// match from the earlier pattern.
    /// </summary>
    private static readonly (string Id, Regex Rx)[] Patterns =
    [
        ("EMAIL", EmailRegex()),
        ("CREDIT_CARD", CreditCardRegex()),
        ("IBAN", IbanRegex()),
        ("SSN", SsnRegex()),
        ("IP_ADDRESS", IpRegex()),
        ("PHONE", PhoneRegex()),
    ];

    public IReadOnlyList<PiiEntity> Scan(string text)
    {
        if (string.IsNullOrEmpty(text)) return [];
        var hits = new List<PiiEntity>();
        foreach (var (id, rx) in Patterns)
        {
            foreach (Match m in rx.Matches(text))
            {
                if (id == "CREDIT_CARD" && !PassesLuhn(m.Value)) continue; // reject non-card numeric runs
                hits.Add(new PiiEntity(id, m.Value, m.Index, m.Length));
            }
        }
        // De-overlap: keep the earliest, longest match when two patterns fire on the same span.
        var ordered = hits.OrderBy(h => h.Start).ThenByDescending(h => h.Length).ToList();
        var kept = new List<PiiEntity>();
        var lastEnd = -1;
        foreach (var h in ordered)
        {
            // lastEnd is an inclusive end index, so a hit at Start 5 with Length 4 sets it to 8. A
            // later hit starting at 8 is then dropped and one starting at 9 is kept.
            if (h.Start > lastEnd) { kept.Add(h); lastEnd = h.Start + h.Length - 1; }
        }
        return kept;
    }

    private static bool PassesLuhn(string value)
    {
        // Spaces and hyphens allowed by the card pattern are stripped before the checksum.
        var digits = value.Where(char.IsDigit).Select(c => c - '0').ToArray();
        if (digits.Length is < 13 or > 19) return false;
        int sum = 0; bool dbl = false;
        // Walks from the rightmost digit, doubling every second one; a doubled 7 gives 14, which
        // is reduced to 5.
        for (int i = digits.Length - 1; i >= 0; i--)
        {
            int d = digits[i];
            if (dbl) { d *= 2; if (d > 9) d -= 9; }
            sum += d; dbl = !dbl;
        }
        return sum % 10 == 0;
    }

    [GeneratedRegex(@"\b[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}\b", RegexOptions.Compiled)]
    private static partial Regex EmailRegex();

    [GeneratedRegex(@"\b(?:\d[ \-]?){13,19}\b", RegexOptions.Compiled)]
    private static partial Regex CreditCardRegex();

    [GeneratedRegex(@"\b[A-Z]{2}\d{2}[A-Z0-9]{11,30}\b", RegexOptions.Compiled)]
    private static partial Regex IbanRegex();      // IBAN

    [GeneratedRegex(@"\b\d{3}-\d{2}-\d{4}\b", RegexOptions.Compiled)]
    private static partial Regex SsnRegex();

    [GeneratedRegex(@"\b(?:(?:25[0-5]|2[0-4]\d|1?\d?\d)\.){3}(?:25[0-5]|2[0-4]\d|1?\d?\d)\b", RegexOptions.Compiled)]
    private static partial Regex IpRegex();        // IPv4

    /// <summary>
    /// Uses lookarounds instead of \b so a leading + or ( can start the match, while an adjacent
    /// digit on either side still blocks it.
    /// </summary>
    [GeneratedRegex(@"(?<!\d)(?:\+\d{1,3}[ \-]?)?\(?\d{2,4}\)?[ \-]\d{2,4}(?:[ \-]\d{2,4})?(?!\d)", RegexOptions.Compiled)]
    private static partial Regex PhoneRegex();     // phone-ish
}
