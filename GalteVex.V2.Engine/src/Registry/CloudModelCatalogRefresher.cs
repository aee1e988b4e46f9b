/*
 * Rebuilds the cloud part of the model registry overlay from whichever providers have stored
 * credentials. RefreshAsync loads the registry and copies its models into a working overlay list
 * and a case-insensitive key set. For each configured provider it then gathers model ids, either
 * from the Azure deployment names kept in the credential extras or from one of three HTTP fetchers
 * chosen by runtime id. Ids a provider stops reporting are dropped, new ids become descriptors,
 * and the overlay is saved once at the end if anything changed. Each removal and addition updates
 * both the list and the key set, so later providers see earlier changes.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Providers;
using GalteVex.V2.Engine.Backends.Cloud;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Engine.Registry;

/// <summary>
/// Cloud model catalog auto-refresh. For every cloud provider
/// the user has configured, query the upstream <c>/models</c> endpoint
/// (OpenAI-shape envelope
/// — openai/openrouter/groq/mistral/deepseek/xai all return
/// <c>{ "data": [ { "id": "…" }, … ] }</c>). New ids that are not already
/// in the registry are appended as overlay entries under the matching
/// <c>cloud-*</c> runtime, keyed by runtime id, model id and the
/// <c>default</c> variant. Entries a provider no longer lists are removed.
///
/// Failure of any single provider is reported but does not abort the run.
/// </summary>
public sealed class CloudModelCatalogRefresher : IModelCatalogRefresher
{
    /// <summary>
    /// Source of the current models and the sink for the rebuilt overlay; LoadAsync must run before
    /// Models is read.
    /// </summary>
    private readonly ModelRegistry _registry;
    private readonly HttpClient _http;
    private readonly IProviderCredentialStore _credentials;
    private readonly ILogger<CloudModelCatalogRefresher> _log;

    public CloudModelCatalogRefresher(
        ModelRegistry registry,
        HttpClient http,
        IProviderCredentialStore credentials,
        ILogger<CloudModelCatalogRefresher> log)
    {
        _registry = registry;
        _http = http;
        _credentials = credentials;
        _log = log;
        // The injected client's default headers are changed for every user of that instance, so a
        // User-Agent is set only when the caller has not already set one.
        if (!_http.DefaultRequestHeaders.UserAgent.Any())
        {
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("GalteVex-v2-CloudCatalogRefresher/1.0");
        }
    }

    /// <summary>
    /// Counts returned: added is the number of new descriptors appended; updated is the number of
    /// overlay entries removed, across the placeholder cleanup and every per-provider pruning pass.
    /// A provider failure becomes an entry in errors rather than an exception; only cancellation
    /// propagates out of the provider loop.
    /// </summary>
    public async Task<CatalogRefreshResult> RefreshAsync(
        IProgress<string>? progress = null,
        CancellationToken ct = default,
        bool force = false)
    {
        var errors = new List<string>();
        var sources = new List<string>();
        var added = 0;
        var updated = 0;
        // Runtime ids whose discovery produced at least one model; this list is handed to
        // SaveOverlayAsync with the overlay.
        var newlyDiscovered = new List<string>();

        progress?.Report("Loading registry…");
        await _registry.LoadAsync(ct).ConfigureAwait(false);
        // Working copy of every loaded model, not only cloud ones, because the whole list is saved
        // back as the overlay.
        var overlay = new List<ModelDescriptor>(_registry.Models);

        // Keys are compared as their string form and without regard to case, so an id that differs
        // from an existing entry only in case is treated as already present.
        var existingKeys = new HashSet<string>(
            _registry.Models.Select(m => m.Key.ToString()),
            StringComparer.OrdinalIgnoreCase);

        // Remove the Azure OpenAI placeholder rows (variant "deployment")
        // before the catalog is rebuilt from the configured credentials.
        for (var i = overlay.Count - 1; i >= 0; i--)
        {
            var entry = overlay[i];
            // The runtime id match is exact and case-sensitive, while the variant match ignores
            // case.
            if (entry.Key.RuntimeId != "cloud-azure-openai") continue;
            if (!string.Equals(entry.Key.VariantId, "deployment", StringComparison.OrdinalIgnoreCase))
                continue; // other Azure variants stay
            overlay.RemoveAt(i);
            // The key is dropped from the set as well, so a deployment with the same key can be
            // added again later in this run.
            existingKeys.Remove(entry.Key.ToString());
            updated++;
        }

        var configured = await _credentials.ListConfiguredAsync(ct).ConfigureAwait(false);
        if (configured.Count == 0)
        {
            // With no providers configured, the only change possible is the placeholder removal
            // above. The two-argument save is used here because nothing was discovered.
            if (updated > 0)
            {
                try
                {
                    await _registry.SaveOverlayAsync(overlay, ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "Failed to save overlay after Azure placeholder cleanup.");
                }
            }
            _log.LogDebug("CloudModelCatalogRefresher: no providers configured, nothing to refresh.");
            // Reports zero added; removals from the cleanup still show in updated.
            return new CatalogRefreshResult(0, updated, sources, errors);
        }

        foreach (var runtimeId in configured)
        {
            ct.ThrowIfCancellationRequested();
            var def = CloudProviderCatalog.Find(runtimeId);
            // Runtime ids with no catalog definition are skipped silently and are not added to
            // errors.
            if (def is null) continue;
            ProviderCredential? cred;
            try { cred = await _credentials.GetAsync(runtimeId, ct).ConfigureAwait(false); }
            catch (Exception ex)
            {
                // A credential that cannot be read is logged at debug level only; it does not
                // appear in the returned errors.
                _log.LogDebug(ex, "Skipping {Runtime}: credential read failed.", runtimeId);
                continue;
            }
            if (cred?.ApiKey is null) continue;
            // The trailing slash is trimmed so that appending "/models" cannot produce "//models".
            // A stored BaseUrl takes precedence over the definition's default.
            var baseUrl = (cred.BaseUrl ?? def.DefaultBaseUrl).TrimEnd('/');

            List<DiscoveredModel> discovered;
            try
            {
                if (def.RuntimeId == "cloud-azure-openai")
                {
                    // Azure has no listing endpoint. Read extras.azure.deployments,
                    // split on newlines/commas, dedupe. A second extras key
                    // "azure.deployment" (no 's') is accepted as well.
                    discovered = ParseAzureDeployments(cred);
                    if (discovered.Count == 0)
                    {
                        // An empty deployment list is reported as an error but does not skip the
                        // pruning below. The name set is then empty, so every cloud-azure-openai
                        // overlay entry is removed.
                        errors.Add(def.DisplayName + ": No deployments configured. Open Configure → 'Azure deployment names' and paste one per line. Find them in Azure Portal → AI Foundry → Deployments.");
                    }
                    else
                    {
                        newlyDiscovered.Add(def.RuntimeId);
                    }
                    // Recorded as a source even when no deployments were found.
                    sources.Add("manual:extras/azure.deployments");

                    // Remove Azure deployment overlay entries that are no longer
                    // among the configured deployment names.
                    var currentDeployments = new HashSet<string>(discovered.Select(d => d.Id), StringComparer.OrdinalIgnoreCase);
                    for (var i = overlay.Count - 1; i >= 0; i--)
                    {
                        var entry = overlay[i];
                        if (entry.Key.RuntimeId != "cloud-azure-openai") continue;
                        if (currentDeployments.Contains(entry.Key.ModelId)) continue;
                        overlay.RemoveAt(i);
                        existingKeys.Remove(entry.Key.ToString());
                        updated++;
                    }
                }
                else
                {
                    var modelsUrl = baseUrl + "/models";
                    sources.Add(modelsUrl);
                    progress?.Report("Listing models from " + def.DisplayName + "…");

                    List<string> ids;
                    // The fetcher is chosen by runtime id; every other provider uses the generic
                    // OpenAI-shape fetcher and its AuthScheme switch.
                    if (def.RuntimeId == "cloud-gemini")
                    {
                        ids = await FetchGeminiModelIdsAsync(def, cred, modelsUrl, ct).ConfigureAwait(false);
                    }
                    else if (def.RuntimeId == "cloud-github-models")
                    {
                        ids = await FetchGitHubModelsIdsAsync(def, cred, modelsUrl, ct).ConfigureAwait(false);
                    }
                    else
                    {
                        ids = await FetchModelIdsAsync(def, cred, modelsUrl, ct).ConfigureAwait(false);
                    }
                    discovered = ids.Select(id => new DiscoveredModel(id, null)).ToList();

                    // A successful list is authoritative for listable providers: remove entries that
                    // are no longer returned so stale hosted models do not remain Warm/startable.
                    if (discovered.Count > 0)
                    {
                        newlyDiscovered.Add(def.RuntimeId);
                        var currentIds = new HashSet<string>(discovered.Select(d => d.Id), StringComparer.OrdinalIgnoreCase);
                        for (var i = overlay.Count - 1; i >= 0; i--)
                        {
                            var entry = overlay[i];
                            // Only entries of the provider being processed are touched; entries of
                            // other runtimes and non-cloud entries stay as they are.
                            if (entry.Key.RuntimeId != def.RuntimeId) continue;
                            if (currentIds.Contains(entry.Key.ModelId)) continue;
                            overlay.RemoveAt(i);
                            existingKeys.Remove(entry.Key.ToString());
                            updated++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including HTTP errors raised by the fetchers and malformed JSON,
                // skips only this provider; nothing from it is added or pruned.
                _log.LogInformation("Cloud refresh skipped for {Runtime}: {Message}", runtimeId, ex.Message);
                errors.Add(def.DisplayName + ": " + ex.Message);
                continue;
            }

            foreach (var d in discovered)
            {
                // The key uses the configured runtimeId from the loop rather than def.RuntimeId.
                var key = new ModelKey(runtimeId, d.Id, "default");
                var keyStr = key.ToString();
                // Adding each new key to the set below also deduplicates repeated ids within one
                // listing, so the first spelling wins.
                if (existingKeys.Contains(keyStr)) continue;
                // With BaseModel "gpt-4o" and id "chat-prod", the display is "chat-prod (gpt-4o)";
                // with no base model it is just "chat-prod".
                var display = d.BaseModel is { Length: > 0 } ? d.Id + " (" + d.BaseModel + ")" : d.Id;
                var blurb = d.BaseModel is { Length: > 0 }
                    ? $"{def.DisplayName} deployment '{d.Id}' → {d.BaseModel} (auto-discovered)."
                    : def.DisplayName + " model " + d.Id + " (auto-discovered).";
                overlay.Add(new ModelDescriptor
                {
                    Key = key,
                    DisplayName = display,
                    FamilyDisplayName = d.BaseModel ?? d.Id,
                    Description = blurb,
                    Parameters = "unknown",
                    Quantization = "hosted",
                    Modalities = LooksMultimodal(d.BaseModel ?? d.Id) ? new[] { "text", "vision" } : new[] { "text" },
                    Tags = new[] { "cloud", "auto-discovered" },
                    IsInstalled = true,
                    CommunityPopularity = 50
                });
                existingKeys.Add(keyStr);
                added++;
            }
        }

        // Saving is skipped when nothing changed, so a run that adds and prunes nothing leaves the
        // stored overlay untouched.
        if (added > 0 || updated > 0)
        {
            try
            {
                await _registry.SaveOverlayAsync(overlay, newlyDiscovered, ct).ConfigureAwait(false);
                // The message counts only additions, even when the save was triggered by removals
                // alone.
                progress?.Report($"Saved {added} new cloud entries.");
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Failed to save cloud registry overlay.");
                // A failed save still returns the counts computed in memory, with the failure
                // appended to errors.
                errors.Add("Overlay save: " + ex.Message);
            }
        }

        return new CatalogRefreshResult(added, updated, sources, errors);
    }

    /// <summary>
    /// Plain substring matching on the lowercased id, so a fragment matches anywhere in the string:
    /// "GPT-4o-mini" becomes "gpt-4o-mini", which contains "gpt-4o" and returns true. Null or empty
    /// returns false.
    /// </summary>
    private static bool LooksMultimodal(string id)
    {
        if (string.IsNullOrEmpty(id)) return false;
        var lower = id.ToLowerInvariant();
        return lower.Contains("gpt-4o") || lower.Contains("gpt-4.1") || lower.Contains("gpt-4-turbo")
            || lower.Contains("gpt-5") || lower.Contains("o1") || lower.Contains("o3") || lower.Contains("o4")
            || lower.Contains("claude-3") || lower.Contains("claude-sonnet") || lower.Contains("claude-opus")
            || lower.Contains("gemini-1.5") || lower.Contains("gemini-2") || lower.Contains("gemini-pro-vision")
            || lower.Contains("llava") || lower.Contains("qwen2-vl") || lower.Contains("qwen2.5-vl")
            || lower.Contains("vision");
    }

    /// <summary>
    /// Example: azure.deployments "prod-a, mini\r\nPROD-A" plus azure.deployment "solo" yields
    /// prod-a, mini and solo. The comparison ignores case, so the first spelling is kept. The
    /// plural key is read first, so its names come first.
    /// </summary>
    private static List<DiscoveredModel> ParseAzureDeployments(ProviderCredential cred)
    {
        var outList = new List<DiscoveredModel>();
        // Without extras, an empty list is returned, which leads RefreshAsync to report the
        // missing deployments.
        if (cred.Extras is null) return outList;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (cred.Extras.TryGetValue("azure.deployments", out var raw)) Add(raw);
        if (cred.Extras.TryGetValue("azure.deployment", out var single)) Add(single);
        return outList;

        void Add(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return;
            // RemoveEmptyEntries together with TrimEntries discards blanks produced by "\r\n"
            // pairs, doubled commas or whitespace-only pieces.
            foreach (var part in raw.Split(new[] { '\n', '\r', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (seen.Add(part)) outList.Add(new DiscoveredModel(part, null));
            }
        }
    }

    private async Task<List<string>> FetchGeminiModelIdsAsync(
        CloudProviderDefinition def,
        ProviderCredential cred,
        string url,
        CancellationToken ct)
    {
        // Gemini (Google AI Studio) models.list is:
        //   GET {base}/models?key=API_KEY
        //   -> { "models": [ { "name": "models/gemini-2.5-pro",
        //                      "supportedGenerationMethods": ["generateContent", ...] }, ... ] }
        var uri = new UriBuilder(url);
        // UriBuilder.Query returns any existing query with its leading '?', so the '?' is trimmed
        // before the key is appended; otherwise the result would contain "??".
        uri.Query = string.IsNullOrEmpty(uri.Query)
            ? "key=" + cred.ApiKey
            : uri.Query.TrimStart('?') + "&key=" + cred.ApiKey;
        using var req = new HttpRequestMessage(HttpMethod.Get, uri.Uri);
        // Definition headers are added without validation, so values the typed header API would
        // reject are still sent.
        foreach (var kv in def.DefaultHeaders)
        {
            req.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
        }

        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // The error body is cut to 240 characters by Truncate so the message stays short in
            // logs and errors.
            throw new InvalidOperationException($"HTTP {(int)resp.StatusCode}: {Truncate(body, 240)}");
        }
        await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
        // A response without a "models" array yields an empty list, which RefreshAsync treats as
        // "nothing to prune".
        if (!doc.RootElement.TryGetProperty("models", out var modelsEl) || modelsEl.ValueKind != JsonValueKind.Array)
        {
            return new List<string>();
        }
        var ids = new List<string>(modelsEl.GetArrayLength());
        foreach (var item in modelsEl.EnumerateArray())
        {
            // Only models that list methods without "generateContent" are skipped; an item with no
            // supportedGenerationMethods array is kept.
            if (item.TryGetProperty("supportedGenerationMethods", out var methods)
                && methods.ValueKind == JsonValueKind.Array)
            {
                var canGenerate = false;
                foreach (var m in methods.EnumerateArray())
                {
                    if (m.ValueKind == JsonValueKind.String
                        && string.Equals(m.GetString(), "generateContent", StringComparison.Ordinal))
                    {
                        canGenerate = true;
                        break;
                    }
                }
                if (!canGenerate) continue;
            }
            if (!item.TryGetProperty("name", out var nameEl) || nameEl.ValueKind != JsonValueKind.String)
                continue;
            var name = nameEl.GetString();
            if (string.IsNullOrWhiteSpace(name)) continue;
            // Gemini returns fully-qualified names like "models/gemini-2.5-pro".
            // Normalise to the short form "gemini-2.5-pro".
            var shortName = name.StartsWith("models/", StringComparison.Ordinal)
                ? name.Substring("models/".Length)
                : name;
            // Ids are not deduplicated here; RefreshAsync's key set handles repeats.
            ids.Add(shortName);
        }
        return ids;
    }

    private async Task<List<string>> FetchGitHubModelsIdsAsync(
        CloudProviderDefinition def,
        ProviderCredential cred,
        string url,
        CancellationToken ct)
    {
        // GitHub Models catalog: array of
        // { "id": "...", "name": "gpt-4o", "task": "chat-completion", ... }
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // This fetcher always sends a Bearer token and ignores the definition's AuthScheme.
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", cred.ApiKey);
        foreach (var kv in def.DefaultHeaders)
        {
            req.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
        }
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new InvalidOperationException($"HTTP {(int)resp.StatusCode}: {Truncate(body, 240)}");
        }
        await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
        JsonElement arr;
        // Accepts three response shapes in order: a bare array, an object with a "data" array, or
        // an object with a "models" array. Anything else yields an empty list.
        if (doc.RootElement.ValueKind == JsonValueKind.Array)
        {
            arr = doc.RootElement;
        }
        else if (doc.RootElement.ValueKind == JsonValueKind.Object
                 && doc.RootElement.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Array)
        {
            arr = d;
        }
        else if (doc.RootElement.ValueKind == JsonValueKind.Object
                 && doc.RootElement.TryGetProperty("models", out var m) && m.ValueKind == JsonValueKind.Array)
        {
            arr = m;
        }
        else
        {
            return new List<string>();
        }
        var ids = new List<string>(arr.GetArrayLength());
        foreach (var item in arr.EnumerateArray())
        {
            // Non-object entries are ignored here, unlike the generic fetcher, which also accepts
            // bare strings.
            if (item.ValueKind != JsonValueKind.Object) continue;
            // Only entries whose task explicitly names something other than
            // "chat-completion" are skipped. Anything else (including an
            // empty or missing task) is allowed through.
            if (item.TryGetProperty("task", out var taskEl) && taskEl.ValueKind == JsonValueKind.String)
            {
                var task = taskEl.GetString();
                if (!string.IsNullOrEmpty(task)
                    && !task.Equals("chat-completion", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
            }
            // Prefer name when present; fall back to id, collapsing asset
            // URIs to the model name.
            string? raw = null;
            if (item.TryGetProperty("name", out var nameEl) && nameEl.ValueKind == JsonValueKind.String)
            {
                raw = nameEl.GetString();
            }
            // The id fallback applies only when name is missing, not a string, or blank.
            if (string.IsNullOrWhiteSpace(raw)
                && item.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String)
            {
                var rawId = idEl.GetString();
                // Asset URIs appear as ".../models/<model-name>/..." —
                // keep only the model name segment.
                raw = ExtractGitHubAssetModelName(rawId) ?? rawId;
            }
            if (string.IsNullOrWhiteSpace(raw)) continue;
            ids.Add(raw);
        }
        return ids;
    }

    /// <summary>
    /// Example: "registry/x/models/gpt-4o/versions/2" gives tail "gpt-4o/versions/2", which is cut
    /// at the first slash to "gpt-4o". Null is returned when the marker is absent or the segment is
    /// empty, as in "a/models//b".
    /// </summary>
    private static string? ExtractGitHubAssetModelName(string? assetUri)
    {
        if (string.IsNullOrWhiteSpace(assetUri)) return null;
        // Take the segment right after the first "/models/".
        var marker = "/models/";
        // The marker is matched without regard to case, and only its first occurrence counts.
        var i = assetUri.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (i < 0) return null;
        var tail = assetUri[(i + marker.Length)..];
        // Asset paths can carry "/<version>" after the model name; strip to
        // the first component which is the canonical model name.
        var slash = tail.IndexOf('/');
        var name = slash < 0 ? tail : tail.Substring(0, slash);
        return string.IsNullOrWhiteSpace(name) ? null : name;
    }

    private static string Truncate(string s, int max)
    {
        // With max 240 and a 300-character body, the result is the first 240 characters plus "…",
        // 241 in total.
        return s.Length <= max ? s : s.Substring(0, max) + "…";
    }

    private async Task<List<string>> FetchModelIdsAsync(CloudProviderDefinition def, ProviderCredential cred, string url, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // Schemes not listed in this switch add no credential at all. The definition headers below
        // are still sent.
        switch (def.AuthScheme)
        {
            case CloudAuthScheme.Bearer:
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", cred.ApiKey);
                break;
            case CloudAuthScheme.AzureApiKey:
                req.Headers.Add("api-key", cred.ApiKey);
                break;
            case CloudAuthScheme.AnthropicApiKey:
                req.Headers.Add("x-api-key", cred.ApiKey);
                break;
            case CloudAuthScheme.QueryStringKey:
                // The key goes in the query string.
                var u = new UriBuilder(url);
                u.Query = string.IsNullOrEmpty(u.Query) ? "key=" + cred.ApiKey : u.Query.TrimStart('?') + "&key=" + cred.ApiKey;
                // The request URI is replaced here because the key is part of the address rather
                // than a header.
                req.RequestUri = u.Uri;
                break;
        }
        foreach (var kv in def.DefaultHeaders)
        {
            req.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
        }

        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            // Unlike the Gemini and GitHub fetchers, the response body is not read into the
            // message, so only the status code is reported.
            throw new InvalidOperationException($"HTTP {(int)resp.StatusCode}");
        }
        await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
        JsonElement arr;
        var root = doc.RootElement;
        // Uses the same three root shapes as the GitHub fetcher, so providers that wrap the list
        // under "models" are also handled.
        if (root.ValueKind == JsonValueKind.Array)
        {
            arr = root;
        }
        else if (root.ValueKind == JsonValueKind.Object
                 && root.TryGetProperty("data", out var d)
                 && d.ValueKind == JsonValueKind.Array)
        {
            arr = d;
        }
        else if (root.ValueKind == JsonValueKind.Object
                 && root.TryGetProperty("models", out var m)
                 && m.ValueKind == JsonValueKind.Array)
        {
            arr = m;
        }
        else
        {
            return new List<string>();
        }
        var ids = new List<string>(arr.GetArrayLength());
        // Example: {"data":[{"id":"a"},"b",{"name":"c"},{}]} yields a, b and c. An object that has
        // both keys uses "id". Entries that are blank or of any other kind are dropped.
        foreach (var item in arr.EnumerateArray())
        {
            string? id = null;
            if (item.ValueKind == JsonValueKind.Object)
            {
                // Take the "id" string, or failing that the "name" string;
                // entries are not filtered by owner.
                if (item.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String)
                {
                    id = idEl.GetString();
                }
                else if (item.TryGetProperty("name", out var nameEl) && nameEl.ValueKind == JsonValueKind.String)
                {
                    id = nameEl.GetString();
                }
            }
            else if (item.ValueKind == JsonValueKind.String)
            {
                id = item.GetString();
            }
            if (!string.IsNullOrWhiteSpace(id)) ids.Add(id!);
        }
        return ids;
    }

    /// <summary>
    /// Id becomes the model id in the key. BaseModel, when non-empty, is shown in the display name
    /// and description and takes precedence for the family name and the multimodal check.
    /// </summary>
    private sealed record DiscoveredModel(string Id, string? BaseModel);
}
