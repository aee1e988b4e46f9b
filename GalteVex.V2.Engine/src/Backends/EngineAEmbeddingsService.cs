using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalteVex.V2.Core.Engine;
using Microsoft.Extensions.Logging;
using ModelKey = GalteVex.V2.Core.Engine.ModelKey;

namespace GalteVex.V2.Engine.Backends
{
    /// <summary>
    /// Ollama-backed embeddings provider. Reaches Ollama through the supplied HttpClient
    /// and uses the BaseUrl resolved for the model. Sends many texts in ONE /api/embed
    /// call; falls back to the singular /api/embeddings per text if an older Ollama
    /// doesn't support /api/embed. An unpulled model on first embed triggers a one-time
    /// /api/pull retry.
    /// </summary>
    public sealed class EngineAEmbeddingsService : IEmbeddingsService
    {
        private readonly HttpClient _http;
        private readonly Func<ModelKey, string> _resolveBaseUrl;
        private readonly ILogger<EngineAEmbeddingsService> _log;

        public EngineAEmbeddingsService(
            HttpClient http,
            Func<ModelKey, string> resolveBaseUrl,
            ILogger<EngineAEmbeddingsService> log)
        {
            _http = http;
            _resolveBaseUrl = resolveBaseUrl;
            _log = log;
        }

        public async Task<IReadOnlyList<float[]>> EmbedAsync(
            IReadOnlyList<string> inputs, ModelKey model, CancellationToken ct = default)
        {
            // A null or empty list returns an empty result without contacting the server.
            if (inputs == null || inputs.Count == 0) return Array.Empty<float[]>();
            var baseUrl = _resolveBaseUrl(model).TrimEnd('/');
            var wire = model.WireId;

            // Chunk at the provider boundary so bulk callers never make the runner
            // allocate the whole batch at once. Small requests stay a single call.
            if (inputs.Count <= MaxEmbedBatch)
                return await EmbedBatchAsync(baseUrl, wire, inputs, ct).ConfigureAwait(false);

            // Chunks are sent one after another and appended in order, so vector i always matches
            // input i. For example, 70 inputs go out as 32, 32 and 6.
            var all = new List<float[]>(inputs.Count);
            for (int offset = 0; offset < inputs.Count; offset += MaxEmbedBatch)
            {
                ct.ThrowIfCancellationRequested();
                // The last chunk takes whatever remains, so take is never zero or larger than
                // MaxEmbedBatch.
                int take = Math.Min(MaxEmbedBatch, inputs.Count - offset);
                var chunk = new List<string>(take);
                for (int i = 0; i < take; i++) chunk.Add(inputs[offset + i]);
                all.AddRange(await EmbedBatchAsync(baseUrl, wire, chunk, ct).ConfigureAwait(false));
            }
            return all;
        }

        // One /api/embed request for a single chunk (with the old-runner /api/embeddings
        // fallback and the not-pulled retry). Called ONLY by EmbedAsync above.
        // MaxEmbedBatch chosen to be safe across constrained Ollama runners — small GPU
        // libraries / bundled runners may not allocate large /api/embed batches and
        // surface a 500. 32 keeps peak memory bounded while typically still being a large
        // saving over per-item requests.
        private const int MaxEmbedBatch = 32;
        private static readonly TimeSpan TransientRetryDelay = TimeSpan.FromSeconds(1);
        // Bounded pause-and-retry through a cold-start race with a bundled runner
        // (embed POST lands while runners are still spawning).
        // 6 attempts × 1 s ≈ 6 s.
        private const int MaxTransientRetries = 6;

        private async Task<IReadOnlyList<float[]>> EmbedBatchAsync(
            string baseUrl, string wire, IReadOnlyList<string> inputs, CancellationToken ct)
        {
            // The pull happens at most once per chunk, and warm-up retries are counted separately.
            // The worst case is one pull, then six warm-up retries, then a throw, which is up to 8
            // POSTs for one chunk.
            bool pulled = false;
            int transientRetries = 0;
            while (true)
            {
                // A new request message is built on every pass because an HttpRequestMessage
                // cannot be sent twice, so a retry after a pull or delay needs a fresh one.
                using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/embed");
                request.Content = JsonContent.Create(new { model = wire, input = inputs });
                using var resp = await _http.SendAsync(request, ct).ConfigureAwait(false);

                if (resp.IsSuccessStatusCode)
                    return ParseEmbedBatch(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));

                // Ollama 0.1.x has no /api/embed — fall back to per-text /api/embeddings.
                if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                    return await EmbedLegacyAsync(baseUrl, wire, inputs, ct).ConfigureAwait(false);

                var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // The not-pulled check runs before the warm-up check. A body that matches both
                // triggers a pull first, and only after that can it use up warm-up retries.
                if (!pulled && IsModelNotPulled(body))
                {
                    _log.LogInformation("Embedding model '{Wire}' isn't installed yet; pulling it before embedding.", wire);
                    await PullAsync(baseUrl, wire, ct).ConfigureAwait(false);
                    pulled = true;
                    continue;
                }

                // Bounded retry for transient runner states (e.g. "no connection was made"),
                // detected by a substring match against the body of the failed request.
                if (transientRetries < MaxTransientRetries && IsRunnerWarmingUp(body))
                {
                    transientRetries++;
                    _log.LogDebug("Embedding runner for '{Wire}' not ready yet (attempt {N}); retrying.", wire, transientRetries);
                    // The delay observes ct, so cancelling during a warm-up wait throws instead of
                    // sleeping out the full second.
                    await Task.Delay(TransientRetryDelay, ct).ConfigureAwait(false);
                    continue;
                }

                throw new HttpRequestException($"Embedding request to {baseUrl}/api/embed failed ({(int)resp.StatusCode}): {Truncate(body)}");
            }
        }

        // Heuristic detection of genuinely-transient runner-warmup states. "refused" /
        // "dial" / "connection" cover the cold-start racing case; "EOF" / "loading"
        // cover an in-progress model load. Anything else (e.g. unknown runtime exception)
        // propagates immediately rather than getting an indefinite retry.
        private static bool IsRunnerWarmingUp(string body)
        {
            if (string.IsNullOrEmpty(body)) return false;
            // Matching is case-insensitive, so "eof" and "EOF" both count. A body with none of
            // these markers fails at once instead of being retried.
            string[] markers = { "refused", "dial tcp", "connectex", "no connection", "loading", "EOF", "try again" };
            foreach (var m in markers)
                if (body.Contains(m, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // Per-text /api/embeddings fallback for Ollama builds that predate /api/embed.
        private async Task<IReadOnlyList<float[]>> EmbedLegacyAsync(
            string baseUrl, string wire, IReadOnlyList<string> inputs, CancellationToken ct)
        {
            var vectors = new List<float[]>(inputs.Count);
            bool pulled = false;
            foreach (var input in inputs)
            {
                int attempt = 0;
                while (true)
                {
                    using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/embeddings");
                    request.Content = JsonContent.Create(new { model = wire, prompt = input });
                    using var resp = await _http.SendAsync(request, ct).ConfigureAwait(false);

                    if (resp.IsSuccessStatusCode)
                    {
                        vectors.Add(ParseSingleEmbedding(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false)));
                        break;
                    }

                    var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                    // pulled is shared across all inputs, so only the first input that reports a
                    // missing model triggers a pull. attempt == 0 limits that input to one retry;
                    // a later input that still reports the model missing throws.
                    if (!pulled && attempt == 0 && IsModelNotPulled(body))
                    {
                        _log.LogInformation("Embedding model '{Wire}' isn't installed yet; pulling it before embedding.", wire);
                        await PullAsync(baseUrl, wire, ct).ConfigureAwait(false);
                        pulled = true;
                        attempt++;
                        continue; // retry this input once after the pull
                    }
                    throw new HttpRequestException($"Embedding request to {baseUrl}/api/embeddings failed ({(int)resp.StatusCode}): {Truncate(body)}");
                }
            }
            return vectors;
        }

        /// <summary>
        /// Both "not found" and either "pull" or "model" must appear, so a bare "not found" body is
        /// not treated as a missing model.
        /// </summary>
        private static bool IsModelNotPulled(string body) =>
            !string.IsNullOrEmpty(body) &&
            body.Contains("not found", StringComparison.OrdinalIgnoreCase) &&
            (body.Contains("pull", StringComparison.OrdinalIgnoreCase) || body.Contains("model", StringComparison.OrdinalIgnoreCase));

        private async Task PullAsync(string baseUrl, string wire, CancellationToken ct)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/pull");
            request.Content = JsonContent.Create(new { model = wire, stream = true });
            // ResponseHeadersRead returns as soon as headers arrive, so a long pull is read as a
            // stream rather than buffered.
            using var resp = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var reader = new StreamReader(stream);
            // Reading the streamed progress lines to the end makes this wait until the server
            // closes the pull response. The line contents are ignored.
            while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is not null)
                ct.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Error bodies are cut to their first 200 characters before going into exception messages.
        /// </summary>
        private static string Truncate(string s) => string.IsNullOrEmpty(s) ? "" : (s.Length <= 200 ? s : s[..200]);

        public async Task<EnginePrerequisiteSummary> CheckPrerequisitesAsync(
            ModelKey model, CancellationToken ct = default)
        {
            var baseUrl = _resolveBaseUrl(model).TrimEnd('/');
            try
            {
                using var resp = await _http.GetAsync(baseUrl + "/api/tags", ct).ConfigureAwait(false);
                // /api/tags only proves the server answers. Ok is returned even if the model has
                // not been pulled.
                return resp.IsSuccessStatusCode
                    ? EnginePrerequisiteSummary.Ok()
                    : EnginePrerequisiteSummary.NotImplemented($"Ollama at {baseUrl} responded {(int)resp.StatusCode}.");
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Embeddings prerequisite probe failed for {Base}", baseUrl);
                return EnginePrerequisiteSummary.NotImplemented($"Ollama not reachable at {baseUrl}.");
            }
        }

        /// <summary>Parses an /api/embed response: {"embeddings":[[...],[...]]}.</summary>
        public static IReadOnlyList<float[]> ParseEmbedBatch(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var vectors = new List<float[]>();
            // A response with no "embeddings" array gives an empty list, which can be shorter than
            // the input count.
            if (doc.RootElement.TryGetProperty("embeddings", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var emb in arr.EnumerateArray())
                    vectors.Add(ReadVector(emb));
            return vectors;
        }

        /// <summary>Parses an /api/embeddings response: {"embedding":[...]}.</summary>
        public static float[] ParseSingleEmbedding(string json)
        {
            using var doc = JsonDocument.Parse(json);
            // A missing or non-array "embedding" yields an empty vector, so the per-text path
            // still adds exactly one entry per input.
            return doc.RootElement.TryGetProperty("embedding", out var emb) && emb.ValueKind == JsonValueKind.Array
                ? ReadVector(emb)
                : Array.Empty<float>();
        }

        private static float[] ReadVector(JsonElement arr)
        {
            var v = new float[arr.GetArrayLength()];
            int i = 0;
            // GetSingle throws if an element is not a number that fits in a float.
            foreach (var el in arr.EnumerateArray()) v[i++] = el.GetSingle();
            return v;
        }
    }
}
