using System.Text;

namespace GalteVex.V2.Localization;

/// <summary>
/// Wraps resource values in visible markers so untranslated strings stand out
/// in QA. The pseudo-loc locale is only available when the service is
/// constructed with pseudo-loc allowed.
/// </summary>
public static class PseudoLocalizer
{
    /// <summary>
    /// A pseudo-locale name that CultureInfo.GetCultureInfo resolves, so switching to it does not
    /// throw.
    /// </summary>
    public const string PseudoLocaleName = "qps-ploc";

    public static string Wrap(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value ?? string.Empty;
        }

        // Skip wrapping when the value is just a placeholder or whitespace —
        // wrapping those produces unhelpful output.
        if (IsAllWhitespaceOrPlaceholder(value))
        {
            return value;
        }

        // The capacity covers the four marker characters added around the value.
        var sb = new StringBuilder(value.Length + 4);
        sb.Append("[~").Append(value).Append("~]");
        return sb.ToString();
    }

    /// <summary>
    /// Treats "{0}" or "  {1} {2}" as placeholder-only. An unclosed "{" or any other character
    /// means the value gets wrapped.
    /// </summary>
    private static bool IsAllWhitespaceOrPlaceholder(string s)
    {
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            if (char.IsWhiteSpace(c))
            {
                continue;
            }

            if (c == '{')
            {
                var end = s.IndexOf('}', i);
                if (end < 0)
                {
                    return false;
                }

                i = end;
                continue;
            }

            return false;
        }

        return true;
    }
}
