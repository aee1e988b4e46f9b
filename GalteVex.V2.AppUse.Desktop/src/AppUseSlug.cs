/*
 * Turns a string into lowercase ASCII letters and digits joined by single dashes; for example, "
 * Hello, World!" becomes "hello-world". Null, empty or all-symbol input yields "empty".
 */
using System.Text;

namespace GalteVex.V2.AppUse.Desktop;

public static class AppUseSlug
{
    public static string Of(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "empty";
        }
        var builder = new StringBuilder(value.Length);
        var lastDash = false;
        foreach (var c in value)
        {
            if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'z'))
            {
                builder.Append(c);
                lastDash = false;
            }
            else if (c >= 'A' && c <= 'Z')
            {
                // Adding 32 maps ASCII 'A'..'Z' onto 'a'..'z'; non-ASCII letters act as
                // separators.
                builder.Append((char)(c + 32));
                lastDash = false;
            }
            else if (!lastDash && builder.Length > 0)
            {
                builder.Append('-');
                lastDash = true;
            }
        }
        // At most one trailing dash can remain, because runs of separators collapse into one.
        if (builder.Length > 0 && builder[builder.Length - 1] == '-')
        {
            builder.Length -= 1;
        }
        return builder.Length == 0 ? "empty" : builder.ToString();
    }
}
