/*
 * Discovers GGUF text-generation repos through the Hugging Face Hub listing and turns new ones
 * into model descriptors under the "engineb" runtime. RefreshAsync skips the run while a timestamp
 * file says the last refresh is recent, unless forced. It loads the registry, filters out non-chat
 * ids and fetches each repo's detail to choose one Q4 GGUF file. It then skips keys already
 * present, stops at the policy cap, saves current plus new models as the overlay and records the
 * refresh time. Errors from the listing, detail requests and save are logged and collected rather
 * than thrown.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Storage;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Engine.Registry;

/// <summary>
/// llama.cpp / GGUF catalog refresher. Discovers GGUF model repos on
/// the Hugging Face Hub and converts them into
/// <see cref="ModelDescriptor"/> entries the user can pick from.
/// Each unique repo gets one entry; its GGUF file is resolved from the
/// HF Hub's siblings listing during the refresh.
/// </summary>
public sealed class LlamaCppGgufCatalogRefresher : IModelCatalogRefresher
{
    private readonly ModelRegistry _registry;
    private readonly HttpClient _http;
    private readonly ISharedStorage _storage;
    private readonly ILogger<LlamaCppGgufCatalogRefresher> _log;
    private readonly LlamaCppGgufRefresherPolicy _policy;

    private static string DetailUrl(string id)
        => $"https://huggingface.co/api/models/{id}";

    /// <summary>Models are skipped if their id contains any of
    /// these substrings (case-insensitive).</summary>
    private static readonly string[] NonChatHints =
    {
        "embed", "bge", "gte", "rerank", "whisper", "clip", "sd-", "stable-diffusion",
        "flux", "vae", "tts", "bark", "vlm", "-vl-", "-vl_", "vision", "llava",
        "moondream", "minicpm-v", "internvl", "cogvlm", "mmproj",
    };

    public LlamaCppGgufCatalogRefresher(
        ModelRegistry registry,
        HttpClient http,
        ISharedStorage storage,
        ILogger<LlamaCppGgufCatalogRefresher> log,
        LlamaCppGgufRefresherPolicy policy)
    {
        _registry = registry;
        _http = http;
        _storage = storage;
        _log = log;
        _policy = policy;

        // A user agent is added only when the injected client has none, so one configured
        // elsewhere is kept.
        if (!_http.DefaultRequestHeaders.UserAgent.Any())
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("GalteVex-v2-LocalEngineB-Refresher/1.0");
    }

    /// <summary>
    /// The throttle timestamp is kept in the registry storage folder; IsFresh and MarkRefreshed
    /// both go through this path.
    /// </summary>
    private string ThrottlePath => Path.Combine(_storage.Ensure(_storage.Registry), "engineb-refresh.json");

    /// <summary>Builds the live list URL using current policy and settings.</summary>
    private string ListUrl => _policy.BuildListUrl();

    public async Task<CatalogRefreshResult> RefreshAsync(
        IProgress<string>? progress = null,
        CancellationToken ct = default,
        bool force = false)
    {
        var errors = new List<string>();
        // The listing URL is reported as a source even when the run is skipped or fails.
        var sources = new List<string> { ListUrl };

        if (!force && IsFresh())
            return new CatalogRefreshResult(0, 0, sources, errors);

        progress?.Report("Loading registry…");
        // The registry must be loaded before Models is read, because the overlay saved below
        // becomes the whole model list; without loading, earlier overlay and seed entries would be
        // dropped from models.json.
        await _registry.LoadAsync(ct).ConfigureAwait(false);

        progress?.Report("Discovering GGUF models…");
        List<HfModelEntry>? entries = null;
        try
        {
            entries = await _http.GetFromJsonAsync<List<HfModelEntry>>(ListUrl, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Failed to query Hugging Face Hub for GGUF models");
            errors.Add("HF Hub: " + ex.Message);
        }

        // A failed or empty listing returns before MarkRefreshed, so the next call tries again
        // instead of waiting out the throttle window.
        if (entries is null || entries.Count == 0)
            return new CatalogRefreshResult(0, 0, sources, errors);

        // Keys are compared as strings ignoring case, and new keys are added as they are created,
        // so a repeat within one listing is also skipped.
        var existing = new HashSet<string>(_registry.Models.Select(m => m.Key.ToString()),
                                           StringComparer.OrdinalIgnoreCase);
        var overlay = new List<ModelDescriptor>(_registry.Models);
        var added = 0;

        foreach (var entry in entries)
        {
            ct.ThrowIfCancellationRequested();
            // Only added models count toward the cap; each skipped entry that reaches the detail
            // step still costs one request.
            if (added >= _policy.MaxModelsAdded) break;

            if (string.IsNullOrWhiteSpace(entry.Id)) continue;
            // All hints are lowercase, so matching on the lowered id makes the check
            // case-insensitive.
            var lowerId = entry.Id.ToLowerInvariant();

            // Skip non-chat models (vision, embedding, audio, etc.)
            if (NonChatHints.Any(h => lowerId.Contains(h))) continue;

            // Resolve the GGUF file list (detail API) and prefer Q4_K_M
            string? file;
            try
            {
                var detail = await _http.GetFromJsonAsync<HfModelDetail>(DetailUrl(entry.Id), ct).ConfigureAwait(false);
                file = PickQ4KmGguf(detail);
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "Failed to resolve GGUF file list for {Repo}", entry.Id);
                // A repo whose detail cannot be fetched or parsed is skipped without recording an
                // error.
                continue;
            }
            if (file is null) continue;

            // For example "org/Tiny-Chat-1.5B-Instruct-GGUF" gives the family
            // "tiny-chat-1.5b-instruct".
            var family = SanitiseFamilyId(entry.Id);
            if (string.IsNullOrEmpty(family)) continue;

            // For example "tiny-chat-1.5b-instruct-Q4_K_M.gguf" gives "q4_k_m".
            var quant = ExtractQuant(file);
            var key = new ModelKey("engineb", family, quant);
            var keyStr = key.ToString();
            if (existing.Contains(keyStr)) continue;

            var desc = new ModelDescriptor
            {
                Key = key,
                DisplayName = Prettify(RepoName(entry.Id).Replace("-GGUF", "", StringComparison.OrdinalIgnoreCase)),
                FamilyDisplayName = Prettify(RepoName(entry.Id).Replace("-GGUF", "", StringComparison.OrdinalIgnoreCase)),
                Description = $"{entry.Id} ({quant.ToUpperInvariant()}) — runs on Local AI Engine B.",
                Parameters = InferParametersFromId(entry.Id),
                Quantization = "Q4_K_M",
                DownloadSizeBytes = DownloadSizeEstimator.Estimate(InferParametersFromId(entry.Id), "Q4_K_M"),
                Modalities = new[] { "text" },
                Tags = new[] { "gguf", "instruct" },
                GgufRepo = entry.Id,
                GgufFile = file,
                IsInstalled = false,
                CommunityPopularity = ClampPopularity(entry.Downloads),
            };

            overlay.Add(desc);
            existing.Add(keyStr);
            added++;
        }

        if (added > 0)
        {
            try
            {
                await _registry.SaveOverlayAsync(overlay, ct).ConfigureAwait(false);
                progress?.Report($"Added {added} models to Local AI Engine B.");
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Failed to save Engine B overlay");
                errors.Add("Overlay save: " + ex.Message);
            }
        }

        // The timestamp is written even when nothing was added or the save failed, so the throttle
        // window applies either way.
        MarkRefreshed();
        return new CatalogRefreshResult(added, 0, sources, errors);
    }

    /// <summary>
    /// A missing, unreadable or unparsable file counts as stale. With ThrottleHours 24, a refresh 3
    /// hours ago is fresh; with 0, nothing is fresh.
    /// </summary>
    private bool IsFresh()
    {
        try
        {
            if (!File.Exists(ThrottlePath)) return false;
            var st = JsonSerializer.Deserialize<ThrottleState>(File.ReadAllText(ThrottlePath));
            if (st is null) return false;
            return DateTime.UtcNow - st.LastRefreshUtc < TimeSpan.FromHours(_policy.ThrottleHours);
        }
        catch { return false; }
    }

    /// <summary>
    /// A failed write is only logged, so the next call will refresh again.
    /// </summary>
    private void MarkRefreshed()
    {
        try
        {
            File.WriteAllText(ThrottlePath, JsonSerializer.Serialize(new ThrottleState { LastRefreshUtc = DateTime.UtcNow }));
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Could not persist Engine B refresh timestamp");
        }
    }

    private sealed class ThrottleState
    {
        public DateTime LastRefreshUtc { get; set; }
    }

    /// <summary>
    /// Split shards ("-of-") and mmproj files are excluded. The first Q4_K_M name in sibling order
    /// wins, otherwise the first name containing "Q4"; null means the repo is skipped.
    /// </summary>
    private static string? PickQ4KmGguf(HfModelDetail? detail)
    {
        if (detail?.Siblings is null) return null;
        var gguf = detail.Siblings
            .Select(s => s.RFilename)
            .Where(n => !string.IsNullOrEmpty(n) && n!.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase))
            .Where(n => !n!.Contains("-of-", StringComparison.OrdinalIgnoreCase)
                     && !n!.Contains("mmproj", StringComparison.OrdinalIgnoreCase))
            .ToList();
        var pick = gguf.FirstOrDefault(n => n!.Contains("Q4_K_M", StringComparison.OrdinalIgnoreCase));
        return pick ?? gguf.FirstOrDefault(n => Regex.IsMatch(n!, "Q4", RegexOptions.IgnoreCase));
    }

    private static string ExtractQuant(string file)
    {
        // The lazy match must run of word characters up to ".gguf" at the end; with no match the
        // key falls back to "q4_k_m".
        var m = Regex.Match(file, @"(Q\d[\w]*?)\.gguf$", RegexOptions.IgnoreCase);
        var quant = m.Success ? m.Groups[1].Value : "q4_k_m";
        return quant.ToLowerInvariant();
    }

    /// <summary>
    /// Returns the text after the first slash, or the whole id when there is none.
    /// </summary>
    private static string RepoName(string id)
    {
        var slash = id.IndexOf('/');
        return slash >= 0 ? id[(slash + 1)..] : id;
    }

    private static string SanitiseFamilyId(string id)
    {
        var name = RepoName(id);
        if (string.IsNullOrEmpty(name)) return string.Empty;
        name = name.Replace("-GGUF", "", StringComparison.OrdinalIgnoreCase);
        return name.ToLowerInvariant();
    }

    /// <summary>
    /// For example "tiny-chat-1.5b-instruct" becomes "Tiny Chat 1.5b Instruct"; words starting with
    /// a digit are left unchanged, and a name made only of separators is returned as given.
    /// </summary>
    private static string Prettify(string name)
    {
        var cleaned = name.Replace('-', ' ').Replace('_', ' ').Trim();
        if (cleaned.Length == 0) return name;
        return string.Join(' ', cleaned.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => char.IsLetter(w[0]) ? char.ToUpperInvariant(w[0]) + w[1..] : w));
    }

    /// <summary>
    /// Takes the first number followed by b or m, for example "tiny-chat-1.5b-instruct-gguf" gives
    /// "1.5B" and "x-360m" gives "360M"; null when none is found.
    /// </summary>
    private static string? InferParametersFromId(string id)
    {
        var name = RepoName(id).ToLowerInvariant();
        var m = Regex.Match(name, @"(\d+(?:\.\d+)?)[\-_]?([bm])(?:\b|[-_])");
        return m.Success ? m.Groups[1].Value + m.Groups[2].Value.ToUpperInvariant() : null;
    }

    /// <summary>
    /// Maps download counts to buckets, for example 250,000 downloads gives 80 and a missing count
    /// (0) gives 30.
    /// </summary>
    private static int ClampPopularity(long downloads)
    {
        if (downloads >= 1_000_000) return 95;
        if (downloads >= 100_000)   return 80;
        if (downloads >= 10_000)    return 65;
        if (downloads >= 1_000)     return 50;
        return 30;
    }

    // JSON DTOs
    private sealed class HfModelEntry
    {
        /// <summary>
        /// A missing id stays empty and is skipped by the whitespace check in RefreshAsync.
        /// </summary>
        [JsonPropertyName("id")]        public string Id { get; set; } = "";
        [JsonPropertyName("downloads")] public long   Downloads { get; set; }
    }

    private sealed class HfModelDetail
    {
        [JsonPropertyName("siblings")] public List<HfSibling>? Siblings { get; set; }
    }

    private sealed class HfSibling
    {
        [JsonPropertyName("rfilename")] public string? RFilename { get; set; }
    }
}
