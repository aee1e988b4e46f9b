/*
 * Appends attribution query parameters to outbound http, https and ms-windows-store links. Store
 * links, meaning the store scheme, apps.microsoft.com, or microsoft.com paths under /store, get
 * utm_* plus a sanitised cid. Other links get utm_* plus st_app, st_iid and st_mid, carrying the
 * app id, the combined install id and the machine id. Keys already in the query are never
 * overwritten and empty values are skipped. The fragment is split off first and re-appended after
 * the new query.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GalteVex.V2.Core.Telemetry;
using GalteVex.V2.Telemetry.Client;

namespace GalteVex.V2.Telemetry.Tracking;

public sealed class TrackingLinkDecorator : ITrackingLinkDecorator
{
    private readonly IInstallIdProvider _installId;
    private readonly IMachineIdProvider _machineId;
    private readonly string _appId;

    /// <summary>
    /// Optional filter; when it is set and returns false for a link, the link comes back unchanged.
    /// </summary>
    public Func<Uri, bool>? ShouldDecorate { get; set; }

    public TrackingLinkDecorator(IInstallIdProvider installId, IMachineIdProvider machineId, TelemetryOptions options)
    {
        _installId = installId;
        _machineId = machineId;
        _appId = options.AppId ?? string.Empty;
    }

    public string Decorate(string url, string surface, string? campaignId = null)
    {
        // Blank, relative or unparsable input is returned exactly as given.
        if (string.IsNullOrWhiteSpace(url)) return url;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return url;

        bool isStore = uri.Scheme.Equals("ms-windows-store", StringComparison.OrdinalIgnoreCase);
        if (!isStore && uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return url;

        var predicate = ShouldDecorate;
        if (predicate is not null && !predicate(uri)) return url;

        // The link is rewritten for the channel it is bound for. A Microsoft
        // Store URL carries only utm_* and cid, no other added parameters.
        bool storeTarget = isStore || IsMicrosoftStoreHost(uri);

        // The fragment is cut at the first '#' before the '?' is searched for, so a '?' inside the
        // fragment is never taken as the query.
        int fragmentIndex = url.IndexOf('#');
        string fragment = fragmentIndex >= 0 ? url.Substring(fragmentIndex) : string.Empty;
        string head = fragmentIndex >= 0 ? url.Substring(0, fragmentIndex) : url;

        int queryStart = head.IndexOf('?');
        string baseUrl = queryStart >= 0 ? head.Substring(0, queryStart) : head;
        string query = queryStart >= 0 ? head.Substring(queryStart + 1) : string.Empty;

        var existing = ExistingKeys(query);
        var additions = new List<string>(7);

        Add(additions, existing, "utm_source", _appId);
        Add(additions, existing, "utm_medium", surface);
        Add(additions, existing, "utm_campaign", campaignId);

        if (storeTarget)
        {
            // The cid encodes the app and the surface the link exits through.
            Add(additions, existing, "cid", BuildCid(_appId, surface));
        }
        else
        {
            Add(additions, existing, "st_app", _appId);
            Add(additions, existing, "st_iid", _installId.CombinedId);
            Add(additions, existing, "st_mid", _machineId.MachineId);
        }

        // When every key already exists or every value is empty, the original string is returned
        // rather than a rebuilt one.
        if (additions.Count == 0) return url;

        string merged = query.Length == 0
            ? string.Join("&", additions)
            : query + "&" + string.Join("&", additions);

        // For example, a link ending in ?a=1#top with surface menu ends in
        // ?a=1&utm_source=…&utm_medium=menu&…#top, with the fragment kept last.
        return baseUrl + "?" + merged + fragment;
    }

    private static bool IsMicrosoftStoreHost(Uri uri)
    {
        string host = uri.Host;
        if (host.Equals("apps.microsoft.com", StringComparison.OrdinalIgnoreCase)) return true;
        if (host.Equals("microsoft.com", StringComparison.OrdinalIgnoreCase) ||
            host.Equals("www.microsoft.com", StringComparison.OrdinalIgnoreCase))
        {
            // Plain microsoft.com pages count only when the path starts with /store; other
            // microsoft.com subdomains never match.
            return uri.AbsolutePath.StartsWith("/store", StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    // cid stays lowercase ASCII letters, digits and underscores.
    private static string BuildCid(string appId, string surface)
    {
        // For example, app id My-App and surface Top Bar give app_myapp_topbar; with an empty
        // surface the result is app_myapp.
        var sb = new StringBuilder("app_");
        AppendSanitised(sb, appId);
        if (!string.IsNullOrEmpty(surface))
        {
            sb.Append('_');
            AppendSanitised(sb, surface);
        }
        return sb.ToString();
    }

    private static void AppendSanitised(StringBuilder sb, string value)
    {
        foreach (char c in value)
        {
            // Uppercase ASCII is lowered by adding 32. Every other character, including non-ASCII
            // letters, hyphens and underscores, is dropped.
            if (c >= 'A' && c <= 'Z') sb.Append((char)(c + 32));
            else if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) sb.Append(c);
        }
    }

    private static void Add(List<string> additions, HashSet<string> existing, string key, string? value)
    {
        if (string.IsNullOrEmpty(value)) return;
        if (existing.Contains(key)) return;
        additions.Add(key + "=" + Uri.EscapeDataString(value));
    }

    private static HashSet<string> ExistingKeys(string query)
    {
        // Keys are compared case-sensitively and taken unescaped, so an escaped or differently
        // cased key already in the link does not block an addition.
        var keys = new HashSet<string>(StringComparer.Ordinal);
        if (query.Length == 0) return keys;

        foreach (string pair in query.Split('&'))
        {
            if (pair.Length == 0) continue;
            int eq = pair.IndexOf('=');
            keys.Add(eq >= 0 ? pair.Substring(0, eq) : pair);
        }
        return keys;
    }
}
