using System.Text.RegularExpressions;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Storage;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Engine.Registry;

/// <summary>
/// <see cref="IModelCatalogRefresher"/> for Engine A — Ollama. Scrapes the public Ollama
/// library HTML for popular model names, queries each model's canonical tags, and adds new
/// <see cref="ModelDescriptor"/> entries to the user overlay, with <c>DownloadSizeBytes</c> estimated
/// from param-count × quantization-factor.
///
/// <para>The scrape is intentionally conservative. Automatic refreshes are throttled to once per
/// 24 hours unless forced, entries are de-duped by key, and the refresh gives up quietly when the
/// library page cannot be fetched.</para>
/// </summary>
public sealed class OllamaCatalogRefresher : IModelCatalogRefresher
{
    private const string LibraryUrl = "https://ollama.com/search";

    // Anchors in the search page look like `<a href="/library/llama3.2" ...>`. Mild regex
    // pattern keeps this resilient to surrounding markup changes.
    private static readonly Regex ModelLinkRegex = new(
        @"<a[^>]+href=""/library/([a-z0-9._-]+)""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private readonly ModelRegistry _registry;
    private readonly HttpClient _http;
    private readonly ILogger<OllamaCatalogRefresher> _log;
    private readonly CatalogRefreshThrottle _throttle;
    private const string ThrottleSourceId = "enginea";
    private static readonly TimeSpan ThrottleInterval = TimeSpan.FromHours(24);

    public OllamaCatalogRefresher(ModelRegistry registry, HttpClient http, ISharedStorage storage, ILogger<OllamaCatalogRefresher> log)
    {
        _registry = registry;
        _http = http;
        _log = log;
        _throttle = new CatalogRefreshThrottle(storage, log);

        if (!_http.DefaultRequestHeaders.UserAgent.Any())
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("GalteVex-v2-CatalogRefresher/1.0");
    }

    public async Task<CatalogRefreshResult> RefreshAsync(
        IProgress<string>? progress = null,
        CancellationToken ct = default,
        bool force = false)
    {
        var errors = new List<string>();
        var sources = new List<string> { LibraryUrl };
        var added = 0;
        var updated = 0;

        // Skip automatic refreshes within 24 hours of the last successful scrape; a forced
        // refresh bypasses the throttle.
        if (_throttle.ShouldSkip(ThrottleSourceId, ThrottleInterval, force))
            return new CatalogRefreshResult(0, 0, sources, errors);

        progress?.Report("Loading registry…");
        // Ensure the base registry is loaded so we can detect what's already known.
        await _registry.LoadAsync(ct).ConfigureAwait(false);

        progress?.Report("Fetching Ollama library…");
        string? html = null;
        try
        {
            using var resp = await _http.GetAsync(LibraryUrl, ct).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode) html = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            else errors.Add($"Ollama library HTTP {(int)resp.StatusCode}");
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Failed to fetch Ollama library; staying with cached catalogue.");
            errors.Add("Ollama library: " + ex.Message);
        }

        if (string.IsNullOrEmpty(html))
            return new CatalogRefreshResult(0, 0, sources, errors);

        // Stamped only after a non-empty page arrives, so a failed fetch leaves the next automatic
        // refresh free to retry; a later save failure still counts as refreshed.
        _throttle.MarkRefreshed(ThrottleSourceId);

        // Pull model names off the search page. The first 40 anchors is a pragmatic ceiling —
        // we don't want to over-scrape canonical tags.
        var families = ModelLinkRegex.Matches(html)
            .Select(m => m.Groups[1].Value)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(40)
            .ToList();

        // Only used to pace progress reports; the duplicate check itself runs against the overlay
        // list, which also holds entries added earlier in this run.
        var existingKeys = _registry.Models.Select(m => m.Key.ToString()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The overlay is rebuilt from every known model plus the new ones, so the save writes the
        // whole list rather than just the additions.
        var overlay = new List<ModelDescriptor>(_registry.Models);

        foreach (var family in families)
        {
            // Cancellation is checked once per family; tags already added stay in memory but are
            // lost, since the save below is never reached.
            ct.ThrowIfCancellationRequested();
            progress?.Report($"Discovering tags for {family}…");

            List<string> tags;
            try
            {
                tags = await DiscoverTagsAsync(family, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // One failing family is skipped without an error entry, so the result's error list
                // reports only page-level and save failures.
                _log.LogDebug(ex, "Skipping {family} (tag lookup failed).", family);
                continue;
            }

            foreach (var tag in tags)
            {
                // Family and tag are lower-cased so that "Llama3.2:Q4_K_M" and "llama3.2:q4_k_m"
                // give one key.
                var key = new ModelKey(ThrottleSourceId, family.ToLowerInvariant(), tag.ToLowerInvariant());
                var keyStr = key.ToString();
                var quantization = InferQuantization(tag);
                var parameters = InferParameters(tag);

                // Linear scan per tag; with at most 40 families of 15 tags this is at most 600
                // entries added on top of the existing list.
                var existing = overlay.FirstOrDefault(m => m.Key.ToString().Equals(keyStr, StringComparison.OrdinalIgnoreCase));
                if (existing is null)
                {
                    // New entry — fill in the download size estimate so the picker has
                    // the disk-space hint from first paint.
                    overlay.Add(new ModelDescriptor
                    {
                        Key = key,
                        DisplayName = $"{family} ({tag})",
                        FamilyDisplayName = family,
                        Description = $"Ollama library model {family}:{tag}.",
                        Quantization = quantization,
                        Parameters = parameters,
                        DownloadSizeBytes = DownloadSizeEstimator.Estimate(parameters, quantization),
                        Modalities = new[] { "text" },
                        Tags = new[] { "ollama", "library" },
                        IsInstalled = false,
                        CommunityPopularity = 50,
                    });
                    added++;
                    // The count goes up for every new key, but a report fires only when the key is
                    // new to the set and the count is a multiple of 5, e.g. at 5, 10, 15.
                    if (existingKeys.Add(keyStr) && added % 5 == 0)
                        progress?.Report($"Added {added} models…");
                }
                else if (!existing.DownloadSizeBytes.HasValue)
                {
                    // Existing entry with no size — back-fill via the same estimate so older
                    // overlay entries also gain the disk-space hint. This never mutates
                    // Quantization/Parameters/Key.
                    var estimate = DownloadSizeEstimator.Estimate(existing.Parameters ?? parameters, existing.Quantization ?? quantization);
                    // An estimator that cannot size the entry returns null, and the entry is left
                    // untouched and not counted.
                    if (estimate.HasValue)
                    {
                        var idx = overlay.IndexOf(existing);
                        // Descriptors are rebuilt rather than changed in place, so the copy must
                        // list every field or the missing ones are dropped.
                        overlay[idx] = CloneWithSize(existing, estimate);
                        updated++;
                    }
                }
            }
        }

        // Nothing is written when the scrape found nothing new, which leaves the overlay file as
        // it was.
        if (added > 0 || updated > 0)
        {
            try
            {
                await _registry.SaveOverlayAsync(overlay, ct).ConfigureAwait(false);
                progress?.Report($"Saved {added} new + {updated} updated entries.");
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Failed to save registry overlay.");
                errors.Add("Overlay save: " + ex.Message);
            }
        }

        return new CatalogRefreshResult(added, updated, sources, errors);
    }

    /// <summary>Fetch <c>/library/{family}/tags</c> and pull the canonical tag list. Bounds the
    /// list to 15 to keep the scrape quick on families like <c>llama3.2</c> with many quantised
    /// variants.</summary>
    private async Task<List<string>> DiscoverTagsAsync(string family, CancellationToken ct)
    {
        var url = $"https://ollama.com/library/{family}/tags";
        using var resp = await _http.GetAsync(url, ct).ConfigureAwait(false);
        // A failed tags page still yields "latest", so the family is added under its default tag.
        if (!resp.IsSuccessStatusCode) return new List<string> { "latest" };

        var html = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // The family is escaped because names can contain '.', which the pattern would otherwise
        // treat as any character.
        var matches = Regex.Matches(html, "/library/" + Regex.Escape(family) + ":([a-z0-9._-]+)", RegexOptions.IgnoreCase);
        var tags = matches.Select(m => m.Groups[1].Value)
                          .Distinct(StringComparer.OrdinalIgnoreCase)
                          .Take(15)
                          .ToList();

        // A page with no tag links falls back to "latest", as a failed fetch does.
        if (tags.Count == 0) tags.Add("latest");
        return tags;
    }

    private static string? InferParameters(string tag)
    {
        // Common Ollama tag shapes: `0.5b`, `1.5b`, `7b`, `70b`, `q4_K_M` (quantization only),
        // `instruct-q8_0`. Extract the parameter count when present.
        var m = Regex.Match(tag, @"(\d+(?:\.\d+)?)[bBmM]");
        return m.Success ? m.Value.ToUpperInvariant() : null;
    }

    private static string? InferQuantization(string tag)
    {
        var lower = tag.ToLowerInvariant();
        // Order matters: the first substring found wins, so "q4_k_m" is checked before "q4_0", and
        // a tag holding two names returns the earlier one in this list.
        foreach (var q in new[] { "q2_k", "q3_k", "q4_k_m", "q4_k_s", "q4_0", "q5_k_m", "q5_0", "q6_k", "q8_0", "fp16", "int4", "int8" })
            if (lower.Contains(q)) return q;
        return null;
    }

    private static ModelDescriptor CloneWithSize(ModelDescriptor src, long? sizeBytes) => new()
    {
        Key = src.Key,
        DisplayName = src.DisplayName,
        FamilyDisplayName = src.FamilyDisplayName,
        Description = src.Description,
        Parameters = src.Parameters,
        Quantization = src.Quantization,
        DownloadSizeBytes = sizeBytes,
        OnDiskSizeBytes = src.OnDiskSizeBytes,
        License = src.License,
        HomepageUrl = src.HomepageUrl,
        Modalities = src.Modalities,
        Tags = src.Tags,
        IsInstalled = src.IsInstalled,
        IsActive = src.IsActive,
        LastUsedUtc = src.LastUsedUtc,
        CommunityPopularity = src.CommunityPopularity,
    };
}
