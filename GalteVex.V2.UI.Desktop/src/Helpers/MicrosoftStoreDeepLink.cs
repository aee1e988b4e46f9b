using System;

namespace GalteVex.V2.UI.Desktop.Helpers;

/// <summary>
/// Microsoft Store product pages pushed to the browser through ShellExecute do not bring the app
/// forward once it is already running — the shell hands the link to the Store app and the page
/// stalls on "opening." The fix is the canonical store protocol. For http(s) URLs on a
/// microsoft.com host, the first path segment shaped like a product ID (12 letters or digits,
/// starting with 9) becomes an ms-windows-store: link, keeping any <c>cid</c> query value.
/// Any other URI yields no deep link.
/// </summary>
public static class MicrosoftStoreDeepLink
{
    public static bool TryFromWebUrl(Uri url, out Uri? deepLink)
    {
        deepLink = null;
        if (url == null || !url.IsAbsoluteUri)
        {
            return false;
        }
        // Scheme is compared case-insensitively; non-web URIs, including links that are already
        // ms-windows-store:, return false.
        if (!string.Equals(url.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(url.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var host = url.Host;
        // Matches microsoft.com and any subdomain; the apps.microsoft.com check is already covered
        // by the suffix test.
        bool storeHost = host.Equals("apps.microsoft.com", StringComparison.OrdinalIgnoreCase)
            || host.Equals("microsoft.com", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".microsoft.com", StringComparison.OrdinalIgnoreCase);
        if (!storeHost)
        {
            return false;
        }

        string? productId = null;
        // The first matching segment wins, e.g. /detail/9abcdefghijk yields 9ABCDEFGHIJK once
        // upper-cased below.
        foreach (var segment in url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (IsProductId(segment))
            {
                productId = segment;
                break;
            }
        }
        if (productId == null)
        {
            return false;
        }

        var deepLinkText = "ms-windows-store://pdp/?ProductId=" + productId.ToUpperInvariant();
        var contentId = TryGetQueryValue(url.Query, "cid");
        if (!string.IsNullOrEmpty(contentId))
        {
            // The cid value is appended as taken from the raw query, still percent-encoded, with
            // no re-encoding.
            deepLinkText += "&cid=" + contentId;
        }

        // Returns false, with deepLink null, if the built text fails to parse as an absolute URI.
        return Uri.TryCreate(deepLinkText, UriKind.Absolute, out deepLink);
    }

    private static bool IsProductId(string s)
    {
        // A product ID is exactly 12 ASCII letters or digits and starts with '9'; case is not
        // checked here because the caller upper-cases it.
        if (s.Length != 12 || s[0] != '9')
        {
            return false;
        }
        foreach (var c in s)
        {
            if (!char.IsAsciiLetterOrDigit(c))
            {
                return false;
            }
        }
        return true;
    }

    private static string? TryGetQueryValue(string query, string key)
    {
        if (string.IsNullOrEmpty(query))
        {
            return null;
        }
        // Returns the first pair whose key matches case-insensitively. Pairs without '=' or with
        // an empty key are ignored, and a value may be empty, e.g. "cid=".
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            if (eq > 0 && pair.AsSpan(0, eq).Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                return pair[(eq + 1)..];
            }
        }
        return null;
    }
}
