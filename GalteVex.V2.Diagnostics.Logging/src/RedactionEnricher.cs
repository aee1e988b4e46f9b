using Serilog.Core;
using Serilog.Events;
using System.Text.RegularExpressions;

namespace GalteVex.V2.Diagnostics.Logging;

/// <summary>
/// Serilog enricher that scrubs and redacts log events before formatting/output. Tokens:
/// home directory, e-mail, IPv4, obvious "api_key=...", and any property named with a `_sensitive` suffix.
/// </summary>
public sealed class RedactionEnricher : ILogEventEnricher
{
    /// <summary>
    /// Read once per process; an empty value skips the exact-path pass in Redact.
    /// </summary>
    private static readonly string UserHome = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    private static readonly Regex EmailRegex =
        new(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}", RegexOptions.Compiled);

    private static readonly Regex Ipv4Regex =
        new(@"\b(?:(?:25[0-5]|2[0-4]\d|1?\d?\d)\.){3}(?:25[0-5]|2[0-4]\d|1?\d?\d)\b", RegexOptions.Compiled);

    // Windows/POSIX user-name path regexes. Anchor to known top-level prefixes
    // (C:\Users\<user> and /home/<user>, /Users/<user>) so unrelated paths are not touched.
    private static readonly Regex WindowsHomeRegex =
        new(@"\b[A-Za-z]:\\Users\\[^\\\s]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex UnixHomeRegex =
        new(@"(?<!\w)/(?:home|Users)/[^/\s]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Fairly broad but anchored to a quote/boundary so it doesn't catch ordinary text.
    private static readonly Regex ApiKeyRegex =
        new(@"(?i)\b(?:api[_-]?key|token|secret|password)\s*[:=]\s*['\""]?[^\s,'\"";]{8,}",
            RegexOptions.Compiled);

    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        // The keys are copied because AddOrUpdateProperty changes the dictionary during the loop.
        foreach (var key in logEvent.Properties.Keys.ToList())
        {
            // Scalars first.
            if (logEvent.Properties[key] is not ScalarValue scalar) continue;
            // Only top-level string scalars are rewritten; structured and sequence values pass
            // through.
            if (scalar.Value is not string s) continue;

            var redacted = Redact(s);
            if (!ReferenceEquals(redacted, s))
                logEvent.AddOrUpdateProperty(propertyFactory.CreateProperty(key, redacted));
        }

        // Secret property names last, so later Redact passes can't clobber them.
        foreach (var key in logEvent.Properties.Keys.ToList())
        {
            if (key.EndsWith("_sensitive", StringComparison.OrdinalIgnoreCase))
                logEvent.AddOrUpdateProperty(propertyFactory.CreateProperty(key, "***"));
        }
    }

    public static string Redact(string input)
    {
        if (string.IsNullOrEmpty(input)) return input;
        var s = input;
        if (!string.IsNullOrEmpty(UserHome))
            s = s.Replace(UserHome, "~", StringComparison.OrdinalIgnoreCase);
        s = WindowsHomeRegex.Replace(s, "~");
        s = UnixHomeRegex.Replace(s, "~");
        s = EmailRegex.Replace(s, "<email>");
        s = Ipv4Regex.Replace(s, "<ipv4>");
        // Keeps the key and swaps the rest, so "token: abcdefgh12" becomes "token=<secret>".
        s = ApiKeyRegex.Replace(s, m => m.Value[..m.Value.IndexOfAny([':', '='])] + "=<secret>");
        return s;
    }
}
