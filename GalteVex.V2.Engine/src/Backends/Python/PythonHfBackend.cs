using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Hardware;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Engine.Python;

namespace GalteVex.V2.Engine.Backends.Python;

/// <summary>
/// Python-HF translation backend: NLLB-200, M2M100, MarianMT/Helsinki. Each family maps to a
/// Python environment (pinned transformers + model-family-specific deps) that is provisioned
/// lazily on first use. Inference runs in a subprocess (`translate.py` in
/// `Backends/Python/Scripts`) so the parent process never pays the transformers/torch import cost.
/// </summary>
public sealed class PythonHfBackend : IEngineBackend
{
    /// <summary>Per-model required deps. transformers (security-pinned), torch, sentencepiece, etc.</summary>
    private static readonly IReadOnlyDictionary<string, string[]> FamilyRequirements = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
    {
        ["nllb-200-distilled"] = new[] { "transformers==4.44.2", "torch", "sentencepiece", "huggingface_hub" },
        ["m2m100"]             = new[] { "transformers==4.44.2", "torch", "sentencepiece", "huggingface_hub" },
        ["marian-helsinki"]    = new[] { "transformers==4.44.2", "torch", "sentencepiece", "sacremoses", "huggingface_hub" },
        ["*"]                  = new[] { "transformers==4.44.2", "torch", "huggingface_hub", "accelerate" }
    };

    public const string RuntimeKey = "python-hf";

    private readonly IPythonEnvironmentManager _envs;
    private readonly IPythonScriptRunner _runner;
    private readonly IPythonWorkerHost? _worker;
    private readonly IHardwareProfileProvider? _hardware;
    private readonly ISharedStorage _storage;
    private readonly ILogger<PythonHfBackend> _log;
    private readonly string _scriptPath;
    private EngineStatus _status = EngineStatus.NotInstalled;

    public PythonHfBackend(
        IPythonEnvironmentManager envs,
        IPythonScriptRunner runner,
        ISharedStorage storage,
        ILogger<PythonHfBackend> log,
        IPythonWorkerHost? worker = null,
        IHardwareProfileProvider? hardware = null)
    {
        _envs = envs;
        _runner = runner;
        _worker = worker;
        _hardware = hardware;
        _storage = storage;
        _log = log;
        _scriptPath = Path.Combine(AppContext.BaseDirectory, "Backends", "Python", "Scripts", "translate.py");
    }

    public string RuntimeId => RuntimeKey;
    public string Region => "local";
    public EngineStatus Status => _status;
    public event EventHandler<EngineStatusChangedEventArgs>? StatusChanged;

    private void SetStatus(EngineStatus s, string? msg = null)
    {
        _status = s;
        StatusChanged?.Invoke(this, new EngineStatusChangedEventArgs { Status = s, Message = msg });
    }

    public Task StartAsync(CancellationToken ct) => StartAsync(null, ct);

    public Task StartAsync(IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        // Pure on-demand: we don't preload a model. Environments are created when the user picks a model.
        SetStatus(EngineStatus.Running, "Python HF backend ready (environments provisioned on demand).");
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken ct)
    {
        // Stopping only resets the reported status; no worker or environment is torn down here.
        SetStatus(EngineStatus.NotInstalled);
        return Task.CompletedTask;
    }

    public async Task PullModelAsync(ModelKey key, IProgress<DownloadProgress>? progress, long? expectedTotalBytes, CancellationToken ct)
    {
        SetStatus(EngineStatus.PullingModel, $"Provisioning Python environment for {key}…");

        var envName = EnsureEnvironmentSpec(key);
        await _envs.EnsureReadyAsync(envName, progress, ct).ConfigureAwait(false);

        // The MarianMT aggregate isn't a real model_id. The per-pair
        // Helsinki-NLP/opus-mt-{src}-{tgt} models are downloaded on-demand the first time a chat
        // request for that pair runs (see ResolveRepoForChat), so only the environment is
        // provisioned here.
        if (IsMarianAggregate(key))
        {
            progress?.Report(new DownloadProgress
            {
                Phase = "ready",
                LogLine = "Python environment ready (per-pair models downloaded on first use).",
                IsLogOnly = true,
            });
            SetStatus(EngineStatus.Running);

            // Touch a marker file so IsModelInstalledAsync can find this as "installed" without
            // requiring an actual opus-mt-* directory yet.
            var marker = Path.Combine(ModelCacheDir(key), ".env-ready");
            // The marker's parent is the cache directory itself, which PullModelAsync has not
            // created on this path yet.
            Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
            // The content is just an ISO-8601 timestamp; IsModelInstalledAsync checks only that
            // the file exists.
            await File.WriteAllTextAsync(marker, DateTime.UtcNow.ToString("o"), ct).ConfigureAwait(false);
            return;
        }

        SetStatus(EngineStatus.PullingModel, $"Downloading model files for {key}…");
        var repo = ResolveRepo(key);
        var cacheDir = ModelCacheDir(key);
        Directory.CreateDirectory(cacheDir);

        var invocation = new PythonScriptInvocation(
            EnvName: envName,
            ScriptPath: _scriptPath,
            Arguments: new[]
            {
                "--action", "download",
                "--repo", repo,
                "--cache-dir", cacheDir
            },
            WorkingDirectory: null,
            Progress: progress);

        // The loop drains the stream to wait for the download; only stdout is logged, at debug
        // level, and no line is parsed.
        await foreach (var line in _runner.RunStreamingAsync(invocation, ct).ConfigureAwait(false))
        {
            if (line.Stream == PythonOutputStream.Stdout)
                _log.LogDebug("[py-hf:{repo}] {line}", repo, line.Text);
        }
        SetStatus(EngineStatus.Running);
    }

    /// <summary>
    /// True for the synthetic MarianMT aggregate. Aggregates are not real HF repos and must not
    /// be handed to `from_pretrained`.
    /// </summary>
    private static bool IsMarianAggregate(ModelKey key) =>
        string.Equals(key.ModelId, "marian-helsinki", StringComparison.OrdinalIgnoreCase)
        && string.Equals(key.VariantId, "en-multi", StringComparison.OrdinalIgnoreCase);

    public Task<bool> IsModelInstalledAsync(ModelKey key, CancellationToken ct)
    {
        var cache = ModelCacheDir(key);
        if (!Directory.Exists(cache))
        {
            return Task.FromResult(false);
        }

        // Marian aggregates land per-pair models lazily (see PullModelAsync / ResolveRepoForChat),
        // so the cache directory alone isn't a reliable readiness signal — the env-ready marker
        // is. For real (non-aggregate) HF families, fall back to the cache-shape heuristic.
        if (IsMarianAggregate(key) && File.Exists(Path.Combine(cache, ".env-ready")))
        {
            return Task.FromResult(true);
        }

        // Installed means at least one models--* directory has a snapshots folder holding any file
        // at any depth; an empty or partly created directory reads as not installed.
        var present = Directory.EnumerateDirectories(cache, "models--*").Any(modelDir =>
        {
            var snapshots = Path.Combine(modelDir, "snapshots");
            return Directory.Exists(snapshots) && Directory.EnumerateFiles(snapshots, "*", SearchOption.AllDirectories).Any();
        });
        return Task.FromResult(present);
    }

    public Task RemoveModelAsync(ModelKey key, CancellationToken ct)
    {
        var cache = ModelCacheDir(key);
        if (Directory.Exists(cache))
        {
            // A failed delete is only logged, so the cache may still exist afterwards;
            // IsModelInstalledAsync then decides from whatever is left.
            try { Directory.Delete(cache, recursive: true); } catch (Exception ex) { _log.LogWarning(ex, "Failed to remove model cache at {Dir}", cache); }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Run a translation. The Python script is invoked with the action `chat` and receives the
    /// request via a JSON file path; it writes `TOKEN text` lines for streaming and a `RESULT`
    /// line with the final text to stdout.
    /// </summary>
    public async IAsyncEnumerable<string> ChatStreamingAsync(ModelKey active, ChatRequest request, [EnumeratorCancellation] CancellationToken ct)
    {
        var envName = EnsureEnvironmentSpec(active);
        // Environment provisioning runs on every chat so a model can be used without an earlier
        // PullModelAsync; progress is not reported on this path.
        await _envs.EnsureReadyAsync(envName, null, ct).ConfigureAwait(false);

        // Resolve the concrete repo to run. For Marian aggregates this is a per-pair model
        // (Helsinki-NLP/opus-mt-{src}-{tgt}) derived from the request's `src_lang` / `tgt_lang`
        // metadata; for everything else, the family's repo.
        var repo = ResolveRepoForChat(active, request);
        var cacheDir = ModelCacheDir(active);
        Directory.CreateDirectory(cacheDir);

        var payload = new
        {
            repo,
            cacheDir,
            prompt = request.Prompt,
            systemPrompt = request.SystemPrompt,
            history = request.History.Select(h => new { role = h.Role, content = h.Content }).ToArray(),
            maxTokens = request.MaxTokens,
            temperature = request.Temperature,
            topP = request.TopP,
            family = active.ModelId,
            srcLang = GetLanguageHint(request, "src_lang"),
            tgtLang = GetLanguageHint(request, "tgt_lang"),
        };
        var payloadJson = JsonSerializer.Serialize(payload);

        // Warm path: a long-lived Python worker keeps the model weights resident between
        // requests, so the translation comes back without re-importing torch + transformers.
        var worker = _worker;
        // The field is copied to a local so the null check and the calls below see the same
        // instance.
        if (worker is not null && worker.Enabled)
        {
            // "serve" keeps the model resident; no temp file round-trip. Stdin carries the chat
            // payload. The response is parsed by the shared ParseChatTokens path.
            var workerTokens = ParseChatTokens(worker.SendAsync(
                envName, _scriptPath,
                new[] { "--action", "serve", "--family", active.ModelId, "--cache-dir", cacheDir },
                payloadJson, null, ct), ct);
            var emittedAny = false;
            Exception? workerErr = null;
            await using (var enumerator = workerTokens.GetAsyncEnumerator(ct))
            {
                while (true)
                {
                    string? tok;
                    // The catch filter applies only before the first token: once output has been
                    // yielded, a worker failure propagates instead of falling back, because a
                    // one-shot rerun would repeat text the caller already received. Cancellation
                    // is never swallowed, so a cancelled request does not start a second
                    // subprocess.
                    try { if (!await enumerator.MoveNextAsync().ConfigureAwait(false)) break; tok = enumerator.Current; }
                    catch (Exception ex) when (!emittedAny && ex is not OperationCanceledException)
                    {
                        // The first token never arrived — most likely the worker died or is
                        // unavailable. Fall through to one-shot rather than surfacing the error.
                        _log.LogWarning(ex, "Python HF warm worker failed before producing output (env {Env}); falling back to one-shot.", envName);
                        workerErr = ex;
                        break;
                    }
                    emittedAny = true;
                    yield return tok;
                }
            }
            // Reaching here with no error means the worker stream completed (possibly with zero
            // tokens), so the one-shot path must not run as well.
            if (workerErr is null)
            {
                yield break;
            }
        }

        // A fresh GUID per call keeps concurrent chats from overwriting each other's request file;
        // the finally block below deletes it even when the consumer stops enumerating early.
        var tmp = Path.Combine(Path.GetTempPath(), $"galtevex-py-{Guid.NewGuid():N}.json");
        await File.WriteAllTextAsync(tmp, payloadJson, ct).ConfigureAwait(false);

        var invocation = new PythonScriptInvocation(
            envName, _scriptPath,
            new[] { "--action", "chat", "--request", tmp },
            Progress: null);

        try
        {
            await foreach (var line in ParseChatTokens(_runner.RunStreamingAsync(invocation, ct), ct)) yield return line;
        }
        finally
        {
            // Deletion failure is ignored so cleanup never masks the translation result or the
            // original exception.
            try { File.Delete(tmp); } catch { /* swallow */ }
        }
    }

    /// <summary>
    /// Read a per-call language hint out of the request metadata. Returns null when the hint
    /// is missing, blank or "auto". For an aggregate like MarianMT this picks the upstream
    /// model; for NLLB / M2M100 it is passed to the script as the source/target language.
    /// </summary>
    internal static string? GetLanguageHint(ChatRequest r, string key)
    {
        if (r.Metadata is null) return null;
        if (r.Metadata.TryGetValue(key, out var v)
            && !string.IsNullOrWhiteSpace(v)
            && !v.Equals("auto", StringComparison.OrdinalIgnoreCase))
            return v;
        return null;
    }

    /// <summary>
    /// Convert raw `TOKEN text` / `RESULT text` / `INFO status` lines from translate.py into a
    /// clean token stream. INFO lines go to the logger; TOKEN lines become stream output;
    /// RESULT carries the final assistant text.
    /// </summary>
    private async IAsyncEnumerable<string> ParseChatTokens(IAsyncEnumerable<PythonOutputLine> lines, [EnumeratorCancellation] CancellationToken ct)
    {
        await foreach (var line in lines.WithCancellation(ct).ConfigureAwait(false))
        {
            // Stderr is dropped here, so only stdout lines with a known prefix reach the caller;
            // unprefixed stdout lines are also ignored.
            if (line.Stream != PythonOutputStream.Stdout) { continue; }
            var text = line.Text;
            if (text.StartsWith("TOKEN ", StringComparison.Ordinal))
            {
                // The offsets 6, 7 and 5 are the lengths of the "TOKEN ", "RESULT " and "INFO "
                // prefixes including the trailing space.
                yield return text.Substring(6);
                continue;
            }
            if (text.StartsWith("RESULT ", StringComparison.Ordinal))
            {
                yield return text.Substring(7);
                // RESULT ends the stream: anything the script prints after it, including further
                // TOKEN lines, is not read.
                yield break;
            }
            if (text.StartsWith("INFO ", StringComparison.Ordinal))
            {
                _log.LogInformation("[py-hf] {Info}", text.Substring(5));
            }
        }
    }

    public async Task<string> ChatAsync(ModelKey active, ChatRequest request, CancellationToken ct)
    {
        var sb = new StringBuilder();
        await foreach (var tok in ChatStreamingAsync(active, request, ct).ConfigureAwait(false)) sb.Append(tok);
        return sb.ToString();
    }

    public Task<string?> GetInstalledVersionAsync(CancellationToken ct) => Task.FromResult<string?>("python-hf/1.0");
    public Task<string?> CheckForUpdateAsync(CancellationToken ct) => Task.FromResult<string?>(null);
    public Task ApplyUpdateAsync(IProgress<DownloadProgress>? progress, CancellationToken ct) => Task.CompletedTask;

    public async Task<EnginePrerequisiteCheck> CheckPrerequisitesAsync(ModelKey key, CancellationToken ct)
    {
        // Pinned scripts ship with the app — if the file is missing the install is broken.
        if (!File.Exists(_scriptPath))
        {
            return EnginePrerequisiteCheck.NotImplemented("translate.py script missing from app payload.");
        }
        // Yield keeps the method asynchronous even though the check itself is a synchronous file
        // lookup.
        await Task.Yield();
        return EnginePrerequisiteCheck.Ok();
    }

    private string EnsureEnvironmentSpec(ModelKey key)
    {
        // One environment per model family, registered on first use.
        var envName = $"hf-{key.ModelId.ToLowerInvariant()}".Replace('/', '-').Replace(':', '-');
        // Registration happens once per environment name; later calls reuse the spec, so the
        // hardware check below decides the torch source only on first use.
        if (_envs.GetSpec(envName) is null)
        {
            // Families without their own entry get the "*" pin set.
            var pins = FamilyRequirements.TryGetValue(key.ModelId, out var p) ? p : FamilyRequirements["*"];
            var preInstall = TorchCudaPreInstall.ForGpu(_hardware, _log, $"HF translate '{key.ModelId}'");
            // On a CUDA host the preInstall supplies torch, so drop the bare `torch` pin to keep
            // the runner from reinstalling a CPU wheel over it.
            if (preInstall is not null)
            {
                pins = pins.Where(x => !x.Equals("torch", StringComparison.OrdinalIgnoreCase)).ToArray();
            }
            _envs.Register(new PythonEnvironmentSpec(
                EnvName: envName,
                PythonVersion: PythonVersionRange.Parse(">=3.11"),
                PipRequirements: pins,
                PreInstall: preInstall));
        }
        return envName;
    }

    /// <summary>Cache directory under {Models}/python-hf/{family}/{variant}/.</summary>
    private string ModelCacheDir(ModelKey key) =>
        Path.Combine(_storage.Models, RuntimeKey, key.ModelId.Replace('/', '_'), key.VariantId.Replace('/', '_'));

    /// <summary>
    /// Map a (family, variant) key to a concrete Hugging Face repo for downloads.
    /// </summary>
    private static string ResolveRepo(ModelKey key)
    {
        // Known families build the repo name from the variant; anything else is treated as
        // {ModelId}/{VariantId}.
        return key.ModelId.ToLowerInvariant() switch
        {
            "nllb-200-distilled" => $"facebook/nllb-200-distilled-{key.VariantId.ToUpperInvariant()}",
            "m2m100"             => $"facebook/m2m100_{key.VariantId.ToUpperInvariant()}",
            "marian-helsinki"    => $"Helsinki-NLP/opus-mt-{key.VariantId.ToLowerInvariant()}",
            _                    => $"{key.ModelId}/{key.VariantId}"
        };
    }

    /// <summary>
    /// Decide which concrete model to load at chat time.
    /// - Aggregate Marian (en-multi) — derive a real upstream repo from the request's src/tgt
    ///   language hints, falling back to English source when the hint is missing.
    ///   e.g. {src:"en", tgt:"de"} → <c>Helsinki-NLP/opus-mt-en-de</c>.
    /// - Everything else (or a Marian request without a usable target) — the family's repo.
    /// </summary>
    private static string ResolveRepoForChat(ModelKey active, ChatRequest request)
    {
        if (IsMarianAggregate(active))
        {
            var rawSrc = request.Metadata is not null && request.Metadata.TryGetValue("src_lang", out var s) ? s : "";
            var rawTgt = request.Metadata is not null && request.Metadata.TryGetValue("tgt_lang", out var t) ? t : "";
            // A missing, blank or "auto" source defaults to English. For example {src:"EN-us",
            // tgt:"de-DE"} normalizes to "en" and "de", giving Helsinki-NLP/opus-mt-en-de.
            var src = NormalizeIso(rawSrc) is { Length: > 0 } ns ? ns : "en";
            var tgt = NormalizeIso(rawTgt);
            // With no usable target, or when source and target collapse to the same code, there is
            // no per-pair repo and the aggregate's own ResolveRepo result is used instead.
            if (!string.IsNullOrEmpty(tgt) && src != tgt)
            {
                return $"Helsinki-NLP/opus-mt-{src}-{tgt}";
            }
        }
        return ResolveRepo(active);
    }

    /// <summary>
    /// Normalize a language input ("auto", "EN", "en-US") to its lowercase first two letters,
    /// or empty. "auto" → empty so the caller can fall back to English.
    /// </summary>
    private static string NormalizeIso(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return "";
        var t = code.Trim().ToLowerInvariant();
        if (t == "auto") return "";
        // Anything longer is cut to two letters, so "en-US" becomes "en"; a one-letter input is
        // returned unchanged.
        return t.Length == 2 ? t : t.Substring(0, Math.Min(2, t.Length));
    }
}
