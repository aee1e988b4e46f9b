/*
 * Runs the engine as a local daemon child process and forwards engine operations to it as HTTP
 * calls on the loopback address. StartAsync picks a free port, finds the daemon executable,
 * launches it with that port and the storage root, and polls its health endpoint until it answers.
 * Pull and chat calls start the daemon on demand when the status is not Ready, then read
 * newline-delimited JSON from the response stream. The process handle, port and status are shared
 * state: BaseUri is only meaningful after a start has set _port, and StopAsync clears the process
 * so the next start launches a new one.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Engine.Downloads;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Engine.Backends;

/// Implements the engine runtime by launching the local engine daemon binary and talking to it over a local HTTP API.
public sealed class LocalSubprocessBackend : IEngineBackend, IAsyncDisposable
{
    /// <summary>
    /// One client serves every call, so the ten-minute timeout also bounds each health probe and
    /// each long pull or chat stream.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private readonly ISharedStorage _storage;
    private readonly DownloadManager _downloads;
    private readonly ILogger<LocalSubprocessBackend> _log;
    private Process? _process;
    /// <summary>
    /// Set anew on each start, so BaseUri points at whichever daemon instance was launched last.
    /// </summary>
    private int _port;
    private EngineStatus _status = EngineStatus.NotInstalled;
    /// <summary>
    /// Allows one start at a time, so concurrent callers cannot launch two daemons; a waiting
    /// caller then sees the running process and returns at once.
    /// </summary>
    private readonly SemaphoreSlim _startLock = new(1, 1);

    public LocalSubprocessBackend(ISharedStorage storage, DownloadManager downloads, ILogger<LocalSubprocessBackend> log)
    {
        _storage = storage;
        _downloads = downloads;
        _log = log;
    }

    public string RuntimeId => "enginea";
    public string Region => "local";
    public EngineStatus Status => _status;
    public event EventHandler<EngineStatusChangedEventArgs>? StatusChanged;

    /// <summary>
    /// Status is stored before the event fires, so handlers reading Status see the new value.
    /// </summary>
    private void SetStatus(EngineStatus s, string? msg = null, string? upd = null)
    {
        _status = s;
        StatusChanged?.Invoke(this, new EngineStatusChangedEventArgs { Status = s, Message = msg, UpdateAvailableVersion = upd });
    }

    public async Task StartAsync(CancellationToken ct)
    {
        await _startLock.WaitAsync(ct);
        try { await StartCoreAsync(ct); } finally { _startLock.Release(); }
    }

    private async Task StartCoreAsync(CancellationToken ct)
    {
        // An already running process counts as started, even if an earlier health check put the
        // status into another state.
        if (_process is { HasExited: false }) return;
        SetStatus(EngineStatus.Starting);
        _port = GetFreePort();
        var hostDir = _storage.Ensure(_storage.EngineHost);
        var exe = ResolveDaemonExecutable(hostDir);
        // A missing binary only sets Failed and returns without throwing; callers such as
        // PullModelAsync detect this through the status check that follows StartAsync.
        if (exe is null) { _log.LogError("Engine-host binary was not found. hostDir={HostDir} baseDir={BaseDir}", hostDir, AppContext.BaseDirectory); SetStatus(EngineStatus.Failed, "Engine-host binary not found. Run a full installation."); return; }
        _log.LogInformation("Starting engine-host from {Path} on port {Port}", exe.FullName, _port);
        var psi = new ProcessStartInfo(exe.FullName)
        {
            ArgumentList = { "--port", _port.ToString(), "--data", _storage.Root },
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true,
            WorkingDirectory = hostDir
        };
        _process = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start engine-host");
        _process.OutputDataReceived += (_, e) => { if (!string.IsNullOrEmpty(e.Data)) _log.LogDebug("[engine-host] {Line}", e.Data); };
        _process.ErrorDataReceived  += (_, e) => { if (!string.IsNullOrEmpty(e.Data)) _log.LogWarning("[engine-host] {Line}", e.Data); };
        // Asynchronous reading must begin after the handlers are attached and after Start, or the
        // redirected output is never consumed.
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        // Wait for /api/health to come up (up to 30s).
        for (var i = 0; i < 60; i++)
        {
            // Cancellation is checked at the top of each round, so the half-started process and
            // its children are killed before the cancellation is thrown.
            if (ct.IsCancellationRequested) { try { _process.Kill(entireProcessTree: true); _process.WaitForExit(); } catch { } ct.ThrowIfCancellationRequested(); }
            try
            {
                var probe = await _http.GetAsync($"{BaseUri}/api/health", ct);
                // Any success status counts as healthy; failed connections and error statuses just
                // fall through to the next wait.
                if (probe.IsSuccessStatusCode) { SetStatus(EngineStatus.Ready); return; }
            }
            catch { /* not yet up */ }
            // A cancelled wait is swallowed here so the check at the top of the next round can
            // kill the process first.
            try { await Task.Delay(500, ct); } catch (OperationCanceledException) { }
        }
        // Reached after 60 rounds of 500 ms waits, about 30 seconds plus probe time; the process
        // is killed before either the cancellation or the timeout is raised.
        try { _process.Kill(entireProcessTree: true); _process.WaitForExit(); } catch { }
        ct.ThrowIfCancellationRequested();
        _log.LogError("Daemon failed health check in timeout window. baseUri={BaseUri}", BaseUri);
        SetStatus(EngineStatus.Failed, "Daemon failed to become healthy in 30s");
        throw new TimeoutException("engine-host daemon did not start in time");
    }

    public async Task StopAsync(CancellationToken ct)
    {
        // Stopping when nothing was started is a no-op and raises no status event.
        if (_process is null) return;
        try { _process.Kill(entireProcessTree: true); } catch { }
        await Task.CompletedTask;
        _process.Dispose();
        _process = null;
        // The status returns to NotInstalled instead of a stopped state, so the next pull or chat
        // call starts the daemon again.
        SetStatus(EngineStatus.NotInstalled);
    }

    public async Task PullModelAsync(ModelKey key, IProgress<DownloadProgress>? progress, long? expectedTotalBytes, CancellationToken ct)
    {
        // Starts the daemon on demand; the second check catches a start that returned without
        // throwing, such as a missing binary.
        if (_status != EngineStatus.Ready) { await StartAsync(ct); }
        if (_status != EngineStatus.Ready)
            throw new InvalidOperationException("Local engine daemon is not running. The 'galtevex-server' binary was not found. Re-run a full install, or build the GalteVex.V2.Server.Daemon project so its output is available alongside the app.");
        _log.LogInformation("Pulling model runtime={Runtime} model={Model} variant={Variant} expectedBytes={ExpectedBytes}", key.RuntimeId, key.ModelId, key.VariantId, expectedTotalBytes);
        using var req = new HttpRequestMessage(HttpMethod.Post, $"{BaseUri}/api/pull");
        req.Content = JsonContent.Create(new { model = key.ModelId, variant = key.VariantId, expectedTotalBytes });
        // Reading only the headers lets progress lines be handled as they arrive instead of after
        // the whole download.
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        await using var stream = await resp.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream);
        while (!reader.EndOfStream)
        {
            ct.ThrowIfCancellationRequested();
            var line = await reader.ReadLineAsync(ct);
            // Each non-blank line is one JSON progress object.
            if (string.IsNullOrWhiteSpace(line)) continue;
            try
            {
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                var p = progress;
                // Without a progress sink the lines are still read, so the call still returns only
                // when the daemon closes the stream.
                if (p is null) continue;
                var dp = new DownloadProgress
                {
                    Model = key
                };
                // Missing fields get defaults: phase "downloading", zero bytes and speed, no total
                // and no time remaining; a phase present with a null value becomes an empty
                // string.
                dp.Phase = root.TryGetProperty("phase", out var phase) ? phase.GetString() ?? "" : "downloading";
                dp.CurrentFile = root.TryGetProperty("file", out var file) ? file.GetString() : null;
                dp.BytesReceived = root.TryGetProperty("completed", out var completed) ? completed.GetInt64() : 0;
                dp.TotalBytes = root.TryGetProperty("total", out var total) ? total.GetInt64() : null;
                dp.BytesPerSecond = root.TryGetProperty("bps", out var bps) ? bps.GetDouble() : 0;
                dp.EstimatedTimeRemaining = root.TryGetProperty("eta_seconds", out var eta) ? TimeSpan.FromSeconds(eta.GetDouble()) : null;
                p.Report(dp);
            }
            catch (JsonException) { /* ignore malformed progress line */ }
        }
    }

    public async Task<bool> IsModelInstalledAsync(ModelKey key, CancellationToken ct)
    {
        try
        {
            // Any failure, including a daemon that is not running, is reported as not installed.
            var resp = await _http.GetFromJsonAsync<JsonElement>($"{BaseUri}/api/models", ct);
            if (resp.TryGetProperty("models", out var arr))
                foreach (var item in arr.EnumerateArray())
                    if (item.TryGetProperty("id", out var mid) && mid.GetString() == key.ModelId
                        && (!item.TryGetProperty("variant", out var mv) || mv.GetString() == key.VariantId))
                        return true;
        }
        catch { }
        return false;
    }

    /// <summary>
    /// EnumeratorCancellation passes a token given to WithCancellation through to ct, so the caller
    /// can stop the stream either way.
    /// </summary>
    public async IAsyncEnumerable<string> ChatStreamingAsync(ModelKey active, ChatRequest request, [EnumeratorCancellation] CancellationToken ct)
    {
        if (_status != EngineStatus.Ready) { await StartAsync(ct); }
        if (_status != EngineStatus.Ready)
            throw new InvalidOperationException("Local engine daemon is not running. The 'galtevex-server' binary was not found.");
        using var req = new HttpRequestMessage(HttpMethod.Post, $"{BaseUri}/api/chat")
        {
            Content = JsonContent.Create(new { model = active.ModelId, variant = active.VariantId, stream = true, systemPrompt = request.SystemPrompt, prompt = request.Prompt, temperature = request.Temperature, topP = request.TopP, maxTokens = request.MaxTokens, repetitionPenalty = request.RepetitionPenalty, seed = request.Seed })
        };
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        await using var stream = await resp.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream);
        var done = false;
        while (!reader.EndOfStream)
        {
            ct.ThrowIfCancellationRequested();
            var line = await reader.ReadLineAsync(ct);
            // Each line is one JSON object that may carry a token piece and a done flag.
            if (string.IsNullOrEmpty(line)) continue;
            string? piece = null;
            try
            {
                using var doc = JsonDocument.Parse(line);
                if (doc.RootElement.TryGetProperty("token", out var tok)) piece = tok.GetString();
                if (doc.RootElement.TryGetProperty("done", out var d) && d.GetBoolean()) done = true;
            }
            catch (JsonException) { continue; }
            // The loop stops on the done flag before yielding, so a token on the same line is
            // dropped: {"token":"x","done":true} yields nothing.
            if (done) break;
            // Empty pieces are skipped; malformed lines were already skipped by the catch above.
            if (!string.IsNullOrEmpty(piece)) yield return piece;
        }
    }

    public async Task<string> ChatAsync(ModelKey active, ChatRequest request, CancellationToken ct)
    {
        var sb = new System.Text.StringBuilder();
        // Collects the whole streamed reply into one string, so it keeps the startup behaviour and
        // errors of the streaming call.
        await foreach (var piece in ChatStreamingAsync(active, request, ct)) sb.Append(piece);
        return sb.ToString();
    }

    public async Task<string?> GetInstalledVersionAsync(CancellationToken ct)
    {
        try
        {
            var resp = await _http.GetFromJsonAsync<JsonElement>($"{BaseUri}/api/version", ct);
            // Returns null when the daemon is unreachable or the reply has no version field.
            return resp.TryGetProperty("version", out var v) ? v.GetString() : null;
        }
        catch { return null; }
    }

    public Task<string?> CheckForUpdateAsync(CancellationToken ct) => _downloads.CheckEngineUpdateAsync(ct);

    public async Task ApplyUpdateAsync(IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        // StopAsync then changes the status to NotInstalled, so Updating is visible only until the
        // process is killed.
        SetStatus(EngineStatus.Updating);
        await StopAsync(ct);
        await _downloads.DownloadEngineUpdateAsync(_storage.EngineHost, progress, ct);
        // Starting after the download launches a newly resolved executable on a new port.
        await StartAsync(ct);
    }

    private string BaseUri => $"http://127.0.0.1:{_port}";

    /// <summary>
    /// Binding to port 0 makes the OS choose a free loopback port; the listener is stopped right
    /// away so the daemon can bind it.
    /// </summary>
    private static int GetFreePort()
    {
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        try { return ((System.Net.IPEndPoint)l.LocalEndpoint).Port; } finally { l.Stop(); }
    }

    /// <summary>
    /// Returns the first existing file, or null when none is found.
    /// </summary>
    private static FileInfo? ResolveDaemonExecutable(string hostDir)
    {
        var publishName = OperatingSystem.IsWindows() ? "galtevex-server.exe" : "galtevex-server";
        var legacyPublishName = OperatingSystem.IsWindows() ? "galtevex-engine-host.exe" : "galtevex-engine-host";
        // All locations are tried for the first name before any are tried for the second.
        var names = new[] { publishName, legacyPublishName };
        foreach (var exeName in names)
        {
            // Search order for each name: the bin folder under the host directory, the app
            // directory, a subfolder of the app directory named after the binary, then the
            // source-tree build output.
            var nested = new DirectoryInfo(Path.Combine(hostDir, "bin"));
            if (nested.Exists && nested.GetFiles(exeName).FirstOrDefault() is { } nestedExe)
                return nestedExe;
            var sameDir = new FileInfo(Path.Combine(AppContext.BaseDirectory, exeName));
            if (sameDir.Exists) return sameDir;
            var projectNameDir = exeName.StartsWith("galtevex-server", StringComparison.OrdinalIgnoreCase)
                ? "galtevex-server"
                : "galtevex-engine-host";
            var sameDirProjectBin = new FileInfo(Path.Combine(AppContext.BaseDirectory, projectNameDir, exeName));
            if (sameDirProjectBin.Exists) return sameDirProjectBin;

            // Development fallback: launching the desktop debug output directly must
            // still find the daemon project's build output in the source tree.
            var appDir = AppContext.BaseDirectory.Replace('/', '\\');
            var isV2App = appDir.Contains("\\apps v2\\", StringComparison.OrdinalIgnoreCase)
                || appDir.Contains("\\AITranslate.Desktop\\", StringComparison.OrdinalIgnoreCase)
                || appDir.Contains("\\GalteVex.Server.Desktop\\", StringComparison.OrdinalIgnoreCase);
            // Outside these app directories the source-tree search is skipped for this name.
            if (!isV2App) continue;
            var daemonProject = exeName.StartsWith("galtevex-server", StringComparison.OrdinalIgnoreCase)
                ? "GalteVex.V2.Server.Daemon"
                : "GalteVex.V2.EngineHost";
            var targetFrameworks = OperatingSystem.IsWindows()
                ? new[] { "net10.0-windows10.0.18362.0", "net10.0" }
                : new[] { "net10.0" };
            try
            {
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                // Climbs at most 8 directory levels from the app directory, checking Debug before
                // Release for each target framework at each level.
                for (var depth = 0; depth < 8 && dir is not null; depth++, dir = dir.Parent)
                {
                    foreach (var tfm in targetFrameworks)
                    {
                        var debug = new FileInfo(Path.Combine(dir.FullName, "shared v2", daemonProject, "bin", "Debug", tfm, exeName));
                        if (debug.Exists) return debug;
                        var release = new FileInfo(Path.Combine(dir.FullName, "shared v2", daemonProject, "bin", "Release", tfm, exeName));
                        if (release.Exists) return release;
                    }
                }
            }
            catch { }
        }
        return null;
    }

    public async ValueTask DisposeAsync()
    {
        // The daemon is stopped before the client is disposed; there is no token, since stopping
        // cannot be cancelled.
        await StopAsync(CancellationToken.None);
        _http.Dispose();
    }
}
