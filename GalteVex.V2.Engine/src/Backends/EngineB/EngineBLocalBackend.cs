/*
 * Runs local GGUF models. It resolves a registry entry into hub URLs and local paths, downloads
 * the model and an optional vision projector with their expected hashes, and checks for or deletes
 * those files. To chat, it has llama-server serve the chosen model and streams back its
 * server-sent events. The process is brought up by the chat call, not by StartAsync. SetStatus
 * raises StatusChanged only on a real change.
 */
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Engine.Backends.Cloud;
using GalteVex.V2.Engine.Backends.Shared;
using GalteVex.V2.Engine.Downloads;
using GalteVex.V2.Engine.Registry;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Engine.Backends.EngineB;

/// <summary>
/// Runtime <c>engineb</c>: GGUF models downloaded from Hugging Face into the shared models folder
/// and served by llama-server over its OpenAI-compatible routes. The registry entry names the
/// GGUF (and vision projector); a thin refreshed entry falls back to the seed's.
/// </summary>
public sealed class EngineBLocalBackend : IEngineBackend, ISelfUpdatingRuntimeBackend
{
    private readonly EngineBManager _manager;
    private readonly HttpClient _http;
    private readonly ISharedStorage _storage;
    private readonly ModelRegistry _registry;
    private readonly DownloadManager _downloads;
    private readonly ILogger<EngineBLocalBackend> _log;
    /// <summary>
    /// Stays NotInstalled until StartAsync marks the backend Ready.
    /// </summary>
    private EngineStatus _status = EngineStatus.NotInstalled;

    public EngineBLocalBackend(EngineBManager manager, HttpClient http, ISharedStorage storage,
        ModelRegistry registry, DownloadManager downloads, ILogger<EngineBLocalBackend> log)
    {
        _manager = manager;
        _http = http;
        _storage = storage;
        _registry = registry;
        _downloads = downloads;
        _log = log;
        ShouldSelfUpdate = () => _manager.IsAutoUpdateEnabled;
    }

    public string RuntimeId => "engineb";
    public string? Region => "local";
    public string DisplayName => "Local AI Engine B";
    public ISelfUpdatingRuntime SelfUpdatingRuntime => _manager;
    public Func<bool> ShouldSelfUpdate { get; set; }
    public EngineStatus Status => _status;
    public event EventHandler<EngineStatusChangedEventArgs>? StatusChanged;
    public bool SupportsOfflineInstalledQuery => true;

    /// <summary>Engine B starts with a model, so starting here only marks it ready for one.</summary>
    public Task StartAsync(CancellationToken ct)
    {
        SetStatus(EngineStatus.Ready, null);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken ct)
    {
        await _manager.StopAsync(ct).ConfigureAwait(false);
        SetStatus(EngineStatus.Stopped, null);
    }

    public async Task PullModelAsync(ModelKey key, IProgress<DownloadProgress>? progress, long? expectedTotalBytes, CancellationToken ct)
    {
        var (model, mmproj) = Files(key);
        SetStatus(EngineStatus.PullingModel, $"Downloading {key}");
        // Status returns to Ready whether the downloads finish, fail or are cancelled.
        try
        {
            // Wraps the caller's progress to stamp each report with the model key; both files
            // report through the same wrapper.
            var report = progress is null ? null : new Progress<DownloadProgress>(p => { p.Model = key; progress.Report(p); });
            await _downloads.DownloadFileResumableAsync(model.Url, model.Path, model.Sha256, report, ct).ConfigureAwait(false);
            if (mmproj is { } m) await _downloads.DownloadFileResumableAsync(m.Url, m.Path, m.Sha256, report, ct).ConfigureAwait(false);
        }
        finally { SetStatus(EngineStatus.Ready, null); }
    }

    public Task<bool> IsModelInstalledAsync(ModelKey key, CancellationToken ct)
    {
        // An unknown key answers false instead of throwing as Files would; a model with a
        // projector counts as installed only when both files exist.
        if (Descriptor(key) is null) return Task.FromResult(false);
        var (model, mmproj) = Files(key);
        return Task.FromResult(File.Exists(model.Path) && (mmproj is null || File.Exists(mmproj.Value.Path)));
    }

    public Task RemoveModelAsync(ModelKey key, CancellationToken ct)
    {
        // Throws through Files when the key names no GGUF file; deleting a file that is already
        // absent is not an error.
        var (model, mmproj) = Files(key);
        File.Delete(model.Path);
        if (mmproj is { } m) File.Delete(m.Path);
        return Task.CompletedTask;
    }

    public async IAsyncEnumerable<string> ChatStreamingAsync(ModelKey active, ChatRequest request, [EnumeratorCancellation] CancellationToken ct)
    {
        var (model, mmproj) = Files(active);
        // A missing GGUF is reported by key before any process is started.
        if (!File.Exists(model.Path))
            throw new InvalidOperationException($"{active} is not downloaded yet.");
        // Waits for the manager to have llama-server serving this model and projector; the status
        // moves to Running only after that.
        await _manager.EnsureRunningAsync(model.Path, mmproj?.Path, ct).ConfigureAwait(false);
        SetStatus(EngineStatus.Running, null);
        var body = new Dictionary<string, object?>
        {
            ["model"] = active.WireId,
            ["messages"] = OpenAiToolWire.BuildMessages(request),
            ["stream"] = true,
            ["temperature"] = request.Temperature,
            ["top_p"] = request.TopP,
            ["max_tokens"] = request.MaxTokens,
            ["repeat_penalty"] = request.RepetitionPenalty,
            ["seed"] = request.Seed,
        };
        OpenAiToolWire.AddTools(body, request);
        using var req = new HttpRequestMessage(HttpMethod.Post, _manager.BaseUrl + "/v1/chat/completions") { Content = JsonContent.Create(body) };
        // Reading after headers lets lines be consumed as the server produces them instead of
        // after the whole body.
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"Engine B answered {(int)resp.StatusCode}: {await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false)}", null, resp.StatusCode);
        var assembler = new OpenAiToolWire.StreamAssembler();
        using var reader = new StreamReader(await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false));
        // Reads the event stream line by line. Only data: lines matter and [DONE] ends it; e.g. a
        // line data: {...} loses its five-character prefix and is trimmed before parsing.
        while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
        {
            if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
            var payload = line[5..].Trim();
            if (payload == "[DONE]") break;
            string? delta;
            try
            {
                using var doc = JsonDocument.Parse(payload);
                delta = assembler.AcceptChunk(doc.RootElement);
            }
            catch (JsonException) { continue; }
            if (delta is not null) yield return delta;
        }
    }

    /// <summary>
    /// Concatenates every streamed piece, so it inherits the streaming path's errors and its
    /// text-only output.
    /// </summary>
    public async Task<string> ChatAsync(ModelKey active, ChatRequest request, CancellationToken ct)
    {
        var sb = new StringBuilder();
        await foreach (var piece in ChatStreamingAsync(active, request, ct).ConfigureAwait(false)) sb.Append(piece);
        return sb.ToString();
    }

    public Task<string?> GetInstalledVersionAsync(CancellationToken ct) => Task.FromResult(_manager.InstalledVersion);
    public Task<string?> CheckForUpdateAsync(CancellationToken ct) => _manager.GetLatestVersionAsync(ct);

    public async Task ApplyUpdateAsync(IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        SetStatus(EngineStatus.Updating, null);
        await _manager.StopAsync(ct).ConfigureAwait(false);
        // Unlike Engine A, nothing is started after the update; the next chat call brings the
        // process up.
        await _manager.ForceApplyNowAsync(progress, ct).ConfigureAwait(false);
        SetStatus(EngineStatus.Ready, null);
    }

    /// <summary>
    /// Prefers the current registry entry. When that entry names no GGUF file, the seed entry is
    /// used, and the thin entry is kept only when no seed exists. e.g. a refreshed entry with an
    /// empty GgufFile whose seed names one resolves to the seed.
    /// </summary>
    private ModelDescriptor? Descriptor(ModelKey key)
    {
        var entry = _registry.Models.FirstOrDefault(m => m.Key == key);
        return string.IsNullOrEmpty(entry?.GgufFile) ? _registry.SeedModel(key) ?? entry : entry;
    }

    private ((string Url, string Path, string? Sha256) Model, (string Url, string Path, string? Sha256)? Mmproj) Files(ModelKey key)
    {
        var d = Descriptor(key);
        // Repo and file must both be non-empty, otherwise there is nothing to download.
        if (d?.GgufRepo is not { Length: > 0 } repo || d.GgufFile is not { Length: > 0 } file)
            throw new InvalidOperationException($"{key} names no GGUF file to download.");
        // Each repo gets its own folder under the engineb models folder, with slashes turned into
        // underscores, e.g. org/name becomes org_name. Only the last path segment of the file is
        // kept as the local name.
        var dir = _storage.Ensure(Path.Combine(_storage.Models, "engineb", repo.Replace('/', '_')));
        var model = (HubUrl(repo, file), Path.Combine(dir, Path.GetFileName(file)), d.GgufSha256);
        // The projector comes from MmprojRepo when that is set, else from the model's repo, and it
        // shares the model's folder.
        return d.MmprojFile is { Length: > 0 } mm
            ? (model, (HubUrl(d.MmprojRepo ?? repo, mm), Path.Combine(dir, Path.GetFileName(mm)), d.MmprojSha256))
            : (model, null);
    }

    private static string HubUrl(string repo, string file) => $"https://huggingface.co/{repo}/resolve/main/{file}";

    private void SetStatus(EngineStatus status, string? message)
    {
        // A repeated status is dropped, so a new message with an unchanged status raises no event.
        if (_status == status) return;
        _status = status;
        StatusChanged?.Invoke(this, new EngineStatusChangedEventArgs { Status = status, Message = message });
    }
}
