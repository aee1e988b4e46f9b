using System.Net.Http.Json;
using System.Text.Json.Serialization;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Storage;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Engine.Registry;

/// <summary>
/// Pulls the Hugging Face Hub Instruct-tagged ONNX catalogue and
/// registers entries in the registry overlay so the picker reflects
/// the most downloaded ONNX instruct models.
/// </summary>
/// <remarks>
/// Hugging Face Hub API path: <c>https://huggingface.co/api/models?filter=onnx&amp;search=instruct</c>.
/// Each result includes <c>id</c> (the canonical HF id like
/// <c>microsoft/Phi-3-mini-4k-instruct</c>), <c>downloads</c>, and
/// <c>tags</c>. We sanitise the id into our family-id convention and
/// emit one entry per default variant, skipping any variant whose key
/// is already registered.
///
/// Throttled to 24 h via <see cref="CatalogRefreshThrottle"/>.
/// </remarks>
public sealed class HuggingFaceOnnxCatalogRefresher : IModelCatalogRefresher
{
    private const string ApiUrl =
        "https://huggingface.co/api/models?filter=onnx&search=instruct&sort=downloads" +
        "&direction=-1&limit=50";

    private static readonly string[] DefaultVariants = { "cpu-int4", "dml-int4", "cuda-int4", "fp16" };

    private static readonly TimeSpan ThrottleInterval = TimeSpan.FromHours(24);

    private readonly ModelRegistry _registry;
    private readonly HttpClient _http;
    private readonly ILogger<HuggingFaceOnnxCatalogRefresher> _log;
    private readonly CatalogRefreshThrottle _throttle;
    private const string ThrottleSourceId = "onnx-genai";

    public HuggingFaceOnnxCatalogRefresher(
        ModelRegistry registry,
        HttpClient http,
        ISharedStorage storage,
        ILogger<HuggingFaceOnnxCatalogRefresher> log)
    {
        _registry = registry;
        _http = http;
        _log = log;
        _throttle = new CatalogRefreshThrottle(storage, log);

        if (!_http.DefaultRequestHeaders.UserAgent.Any())
        {
            _http.DefaultRequestHeaders.UserAgent.ParseAdd(
                "GalteVex-v2-HFOnnxRefresher/1.0");
        }
    }

    public async Task<CatalogRefreshResult> RefreshAsync(
        IProgress<string>? progress = null,
        CancellationToken ct = default,
        bool force = false)
    {
        var errors  = new List<string>();
        var sources = new List<string> { ApiUrl };

        // A throttled call returns an empty result with no errors, so callers cannot tell it apart
        // from a refresh that found nothing new.
        if (_throttle.ShouldSkip(ThrottleSourceId, ThrottleInterval, force))
            return new CatalogRefreshResult(0, 0, sources, errors);

        progress?.Report("Loading registry…");
        await _registry.LoadAsync(ct).ConfigureAwait(false);

        progress?.Report("Querying Hugging Face Hub for ONNX models…");
        List<HfModelEntry>? entries = null;
        try { entries = await _http.GetFromJsonAsync<List<HfModelEntry>>(ApiUrl, ct).ConfigureAwait(false); }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Failed to query Hugging Face Hub for ONNX models");
            errors.Add($"HF Hub: {ex.Message}");
        }
        // Returning before MarkRefreshed means a failed or empty query does not start the 24 h
        // throttle window, so the next call tries again.
        if (entries is null || entries.Count == 0) return new CatalogRefreshResult(0, 0, sources, errors);

        _throttle.MarkRefreshed(ThrottleSourceId);

        // Keys already registered, compared case-insensitively.
        var existingKeys = new HashSet<string>(_registry.Models.Select(m => m.Key.ToString()), StringComparer.OrdinalIgnoreCase);
        // The overlay save writes this whole list, so it starts with every model already
        // registered, not only the new ones.
        var allEntries = new List<ModelDescriptor>(_registry.Models);

        int added = 0;
        foreach (var e in entries)
        {
            ct.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(e.Id)) continue;

            var familyId = SanitiseFamilyId(e.Id);
            if (string.IsNullOrEmpty(familyId)) continue;

            // Each variant is checked on its own key, so only variants
            // not yet registered are added.

            var parameters = InferParametersFromId(e.Id);

            foreach (var variant in DefaultVariants)
            {
                // The throttle source id also serves as the key's first part, so every entry from
                // this refresher shares that prefix.
                var key = new ModelKey(ThrottleSourceId, familyId, variant);
                var keyStr = key.ToString();
                // existingKeys also gains each key added in this loop, so two hub ids that
                // sanitise to the same family id yield only one set of variants.
                if (existingKeys.Contains(keyStr)) continue;

                // With the current DefaultVariants only int4 or fp16 comes out; the int8 and null
                // branches apply to any other variant name.
                var quant = variant.Contains("int4") ? "int4"
                          : variant.Contains("fp16") ? "fp16"
                          : variant.Contains("int8") ? "int8"
                          : null;

                allEntries.Add(new ModelDescriptor
                {
                    Key                = key,
                    DisplayName        = $"{e.Id} ({variant})",
                    FamilyDisplayName  = e.Id,
                    Description        = $"Hugging Face ONNX model {e.Id}, {variant} variant.",
                    Parameters         = parameters,
                    Quantization       = quant,
                    DownloadSizeBytes  = DownloadSizeEstimator.Estimate(parameters, quant),
                    Modalities         = new[] { "text" },
                    Tags               = BuildTags(variant, e),
                    IsInstalled        = false,
                    CommunityPopularity = ClampPopularity(e.Downloads),
                });
                existingKeys.Add(keyStr);
                added++;
            }
        }

        // Nothing is written when no new variant was found, leaving the overlay file untouched.
        if (added > 0)
        {
            // Single overlay write with the full entry list.
            try
            {
                await _registry.SaveOverlayAsync(allEntries, ct).ConfigureAwait(false);
                progress?.Report($"Added {added} ONNX entries.");
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Failed to save HF ONNX overlay");
                errors.Add($"Overlay save: {ex.Message}");
            }
        }

        // Save failures still report the added count; the error list carries the failure.
        return new CatalogRefreshResult(added, 0, sources, errors);
    }

    /// <summary>
    /// Convert <c>microsoft/Phi-3-mini-4k-instruct</c> → <c>phi-3-mini-4k-instruct</c>.
    /// </summary>
    private static string SanitiseFamilyId(string huggingFaceId)
    {
        // Ids with no slash or a trailing slash give an empty family id and the entry is skipped.
        int slash = huggingFaceId.IndexOf('/');
        return slash >= 0 && slash < huggingFaceId.Length - 1
            ? huggingFaceId[(slash + 1)..].ToLowerInvariant()
            : string.Empty;
    }

    /// <summary>
    /// Heuristic — most <c>instruct</c> ONNX models embed parameter
    /// counts in their name (e.g. <c>Phi-3-mini-4k-instruct</c>,
    /// <c>Qwen2.5-0.5b-instruct</c>). We match "(\d+(?:\.\d+)?)(b|m)"
    /// followed by a separator and return the canonicalised string.
    /// </summary>
    private static string? InferParametersFromId(string huggingFaceId)
    {
        int slash = huggingFaceId.IndexOf('/');
        var tail = slash >= 0 ? huggingFaceId[(slash + 1)..] : huggingFaceId;
        var lower = tail.ToLowerInvariant();

        // Pattern: one or more digits, optional decimal, then b or m
        var m = System.Text.RegularExpressions.Regex.Match(lower, @"(\d+(?:\.\d+)?)[\-_]?([bm])(?:\b|[-_])");
        if (m.Success)
        {
            var digits = m.Groups[1].Value;
            var suffix = m.Groups[2].Value.ToUpperInvariant();
            return $"{digits}{suffix}";
        }
        // Some models don't have explicit b/m; well-known defaults.
        if (lower.Contains("phi-3-mini") || lower.Contains("phi3-mini")) return "3.8B";
        if (lower.Contains("phi-3.5-mini") || lower.Contains("phi3.5-mini")) return "3.8B";
        if (lower.Contains("phi-3-small")) return "7B";
        if (lower.Contains("phi-3-medium")) return "14B";
        if (lower.Contains("gemma-2-2b") || lower.Contains("gemma2-2b")) return "2.6B";
        if (lower.Contains("mistral-7b") || lower.Contains("mistral7b")) return "7B";
        return null;
    }

    private static string[] BuildTags(string variant, HfModelEntry entry)
    {
        var tags = new List<string> { "onnx" };
        if (variant.Contains("dml")) tags.Add("directml");
        if (variant.Contains("cuda")) tags.Add("cuda");
        if (variant.Contains("cpu"))  tags.Add("cpu");
        if (variant.Contains("fp16")) tags.Add("fp16");
        // Pull a few HF tags through for filterability.
        if (entry.Tags is not null)
            foreach (var t in entry.Tags.Take(4))
                if (!string.IsNullOrWhiteSpace(t)) tags.Add(t);
        return tags.ToArray();
    }

    /// <summary>
    /// Maps HF downloads to a 0..100 popularity score for the picker.
    /// Coarse buckets — below 1k → 30, 1k → 50, 10k → 65, 100k → 80, 1M and up → 95.
    /// </summary>
    private static int ClampPopularity(long downloads) =>
        downloads switch
        {
            >= 1_000_000 => 95,
            >= 100_000   => 80,
            >= 10_000    => 65,
            >= 1_000     => 50,
            _            => 30
        };

    // ── Wire types ──────────────────────────────────────────────────────

    private sealed class HfModelEntry
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";
        [JsonPropertyName("downloads")]
        public long Downloads { get; set; }
        [JsonPropertyName("tags")]
        public List<string>? Tags { get; set; }
    }
}
