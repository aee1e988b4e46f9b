/*
 * Parses Python version specifiers into a half-open range of three-part versions, tests versions
 * against it, and renders a canonical text key. Parse accepts comma-separated bounds, a lone ">="
 * or "==", or a bare version. ParseLoose fills missing components with zero. Normalize treats an
 * unset build as zero, so versions like "3.11" and "3.11.0" compare alike.
 */
using System;
using System.Globalization;
using System.Linq;

namespace GalteVex.V2.Engine.Python;

// Immutable Python version range.
public sealed record PythonVersionRange(Version Min, Version? Max = null)
{
    // Parses package markers such as ">=3.10,<3.13", ">=3.10", "==3.11.4", and exact "3.11".
    public static PythonVersionRange Parse(string? spec)
    {
        if (string.IsNullOrWhiteSpace(spec)) throw new ArgumentException("Python version spec cannot be empty.", nameof(spec));
        var value = spec.Trim();
        if (value.Contains(','))
        {
            Version? min = null;
            Version? max = null;
            // An "==" item returns at once, so any other items are ignored. Items with other
            // prefixes are skipped silently, and a later ">=" or "<" replaces an earlier one.
            foreach (var part in value.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var item = part.Trim();
                if (item.StartsWith(">=", StringComparison.Ordinal)) min = ParseLoose(item[2..]);
                else if (item.StartsWith("<", StringComparison.Ordinal)) max = ParseLoose(item[1..]);
                else if (item.StartsWith("==", StringComparison.Ordinal)) return Exact(ParseLoose(item[2..]));
            }
            if (min is null) throw new FormatException($"Range '{spec}' must include a >= lower bound.");
            return new PythonVersionRange(min, max);
        }
        if (value.StartsWith(">=", StringComparison.Ordinal)) return new PythonVersionRange(ParseLoose(value[2..]));
        if (value.StartsWith("==", StringComparison.Ordinal)) return Exact(ParseLoose(value[2..]));
        var exact = ParseLoose(value);
        // A bare "3.11" covers its whole minor series, [3.11.0, 3.12.0). "3" or "3.11.4" becomes
        // an exact match instead.
        return CountDots(value) == 1
            ? new PythonVersionRange(new Version(exact.Major, exact.Minor, 0), new Version(exact.Major, exact.Minor + 1, 0))
            : Exact(exact);
    }

    // Half-open semantics: Min is inclusive, Max is exclusive.
    public bool Satisfies(Version version)
    {
        var normalized = Normalize(version);
        // For example, ">=3.10,<3.13" accepts 3.12.9 but rejects 3.13.0.
        return normalized >= Normalize(Min) && (Max is null || normalized < Normalize(Max));
    }

    // Canonical text form of the range.
    public string StableKey => Max is null ? $">={Normalize(Min)}" : $">={Normalize(Min)},<{Normalize(Max)}";
    public override string ToString() => StableKey;
    private static PythonVersionRange Exact(Version version)
    {
        var normalized = Normalize(version);
        // An exact version is widened to the next build, so 3.11.4 becomes [3.11.4, 3.11.5).
        return new PythonVersionRange(normalized, new Version(normalized.Major, normalized.Minor, normalized.Build + 1));
    }
    private static Version ParseLoose(string text)
    {
        // Python versions frequently appear as major.minor only, so missing components default to zero.
        var parts = text.Trim().Split('.');
        // More than three components are rejected here, and non-numeric components make int.Parse
        // throw.
        if (parts.Length is 0 or > 3) throw new FormatException($"Invalid Python version '{text}'.");
        var major = int.Parse(parts[0], CultureInfo.InvariantCulture);
        var minor = parts.Length > 1 ? int.Parse(parts[1], CultureInfo.InvariantCulture) : 0;
        var build = parts.Length > 2 ? int.Parse(parts[2], CultureInfo.InvariantCulture) : 0;
        return new Version(major, minor, build);
    }
    /// <summary>
    /// This drops the revision and maps an unset build (-1) to 0.
    /// </summary>
    private static Version Normalize(Version version) => new(version.Major, version.Minor, version.Build < 0 ? 0 : version.Build);
    private static int CountDots(string value) => value.Count(c => c == '.');
}
