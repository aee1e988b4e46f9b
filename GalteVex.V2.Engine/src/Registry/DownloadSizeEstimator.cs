using System.Globalization;
using System.Text.RegularExpressions;

namespace GalteVex.V2.Engine.Registry;

/// <summary>
/// Estimates a model's on-disk footprint from its parameter count and
/// quantization, so the catalog can show a size for models that are neither
/// downloaded nor validated (the common case) instead of "?".
/// </summary>
/// <remarks>
/// <para>
/// This is an ESTIMATE, deliberately rough: a model card rarely lists a bundle
/// size, and the exact figure only exists after a download. But "~4.6 GB" lets
/// someone decide whether a multi-hundred-gig catalog will fit their disk —
/// "?" tells nothing.
/// </para>
/// <para>
/// The arithmetic uses approximate bits-per-weight figures:
/// <code>
/// q4_k_m =  4.85 bits/weight    q5_k_m =  5.65
/// q6_k   =  6.6                 q8_0   =  8.50
/// fp16   = 16.0                 fp32   = 32.0
/// </code>
/// so an 8B q4_k_m is 8·4.85/8 ≈ 4.85 GB, plus a ~5% allowance for the
/// tokenizer, metadata and per-block scales. Quantizations we don't recognise
/// are costed at 12 bpw — above the common 2–8 bit quantizations, so an unknown
/// quantization errs on the side of showing a larger, not a falsely small,
/// number.
/// </para>
/// </remarks>
internal static class DownloadSizeEstimator
{
    /// <summary>
    /// Returns an estimated size in bytes, or null when there is not enough to
    /// go on (no parameter count) — never a guess built from nothing.
    /// </summary>
    public static long? Estimate(string? parameters, string? quantization)
    {
        // A null, zero or negative count returns null; "0B" or an unparseable string never yields
        // a size.
        var count = TryParseParameterCount(parameters);
        if (count is not > 0) return null;

        var bitsPerWeight = BitsPerWeight(quantization);
        // Example: "8B" with "q4_k_m" gives 8e9 · 4.85 / 8 · 1.05 ≈ 5.09e9 bytes. "hosted" costs 0
        // bpw, so it returns 0 rather than null.
        return (long)(count.Value * bitsPerWeight / 8.0 * 1.05);
    }

    /// <summary>
    /// Parameter counts are written every which way: "8B", "7.2B", "9.5M",
    /// "250K", or bare ("BERT-base" is 110M, but nobody writes that). Find the
    /// first number-with-a-magnitude-letter; a bare number is unreliable, so we
    /// refuse it rather than guess.
    /// </summary>
    private static long? TryParseParameterCount(string? parameters)
    {
        if (string.IsNullOrWhiteSpace(parameters)) return null;

        // Only the first number followed by a magnitude letter counts, so "8x7B" reads as 7B and a
        // bare "7" fails the match.
        var m = Regex.Match(parameters, @"(\d+(?:\.\d+)?)\s*([bBmMkK])", RegexOptions.CultureInvariant);
        if (!m.Success) return null;
        if (!double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)) return null;

        var multiplier = char.ToLowerInvariant(m.Groups[2].Value[0]) switch
        {
            'b' => 1_000_000_000L,
            'm' => 1_000_000L,
            'k' => 1_000L,
            _ => 1L,
        };

        // "7.2B" becomes 7,200,000,000; the cast truncates any fraction of a unit.
        return (long)(n * multiplier);
    }

    private static double BitsPerWeight(string? quantization)
    {
        if (string.IsNullOrWhiteSpace(quantization)) return 12.0;

        // Matching is case-insensitive, so "Q4_K_M" and "q4_k_m" cost the same.
        var q = quantization.ToLowerInvariant();
        return q switch
        {
            "q2_k" => 2.6,
            "q3_k" or "q3_k_s" or "q3_k_m" or "q3_k_l" => 3.4,
            "q4_0" or "q4_1" => 4.5,
            "q4_k" or "q4_k_s" or "q4_k_m" => 4.85,
            "q5_0" or "q5_1" => 5.5,
            "q5_k" or "q5_k_s" or "q5_k_m" => 5.65,
            "q6_k" => 6.6,
            "q8_0" => 8.5,
            "int4" => 4.5,
            "int8" => 8.5,
            "fp16" or "half" or "f16" => 16.0,
            "bf16" => 16.0,
            "fp32" or "full" or "f32" or "float" => 32.0,
            "hosted" => 0.0,
            _ => q.StartsWith("q4") ? 4.85
               : q.StartsWith("q5") ? 5.65
               : q.StartsWith("q6") ? 6.6
               : q.StartsWith("q8") ? 8.5
               : q.StartsWith("int4") ? 4.5
               : q.StartsWith("int8") ? 8.5
               : 12.0,
        };
    }
}
