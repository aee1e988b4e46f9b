/*
 * Installs, updates, starts, health-checks and stops a local engine runtime, with subclasses
 * supplying the executable name, health path and start arguments. EnsureRunningAsync is the entry
 * point: under a semaphore it checks health, promotes a staged update, installs on first use and
 * starts the process. CheckAndStageUpdateAsync reads the release manifest, takes a cross-process
 * lock and downloads a verified build into the pending folder. Promote turns pending into current.
 * The installed and pending versions are read from version.txt in those folders, and that file is
 * written only after a download has been verified and unpacked.
 */
using System.Diagnostics;
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Storage;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Engine.Backends.Shared;

/// <summary>
/// A local engine runtime this app installs, starts on a loopback port, stops and keeps current.
/// Releases are described by a manifest <c>{version, url, sha256}</c> per platform; the active
/// build lives in <c>engines/{id}/current</c>, a staged update in <c>engines/{id}/pending</c>
/// until it is promoted. When the runtime's HttpClient carries a base address, the host runs the
/// runtime itself and this manager only talks to it.
/// </summary>
public abstract class ManagedRuntime : ISelfUpdatingRuntime, IDisposable
{
    private readonly HttpClient _http;
    private readonly IEngineUpdatePolicy _policy;
    private readonly ICrossProcessUpdateLock _updateLock;
    /// <summary>
    /// Serialises EnsureRunningAsync only; StopAsync, Dispose and the update methods do not wait on
    /// it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Process? _process;
    private int _port;

    protected ManagedRuntime(string runtimeId, ISharedStorage storage, HttpClient http, ILogger log,
        IEngineUpdatePolicy policy, ICrossProcessUpdateLock updateLock)
    {
        RuntimeId = runtimeId;
        Storage = storage;
        _http = http;
        Log = log;
        _policy = policy;
        _updateLock = updateLock;
    }

    public string RuntimeId { get; }
    protected ISharedStorage Storage { get; }
    protected ILogger Log { get; }

    public string BaseUrl => _http.BaseAddress?.ToString().TrimEnd('/') ?? $"http://127.0.0.1:{_port}";

    public bool IsAutoUpdateEnabled => _policy.IsAutoUpdateEnabled(RuntimeId);

    /// <summary>
    /// Null when the folder or its version.txt is missing, so a half-written folder without that
    /// file counts as not installed.
    /// </summary>
    public string? InstalledVersion => ReadVersion(CurrentDir);
    public string? PendingVersion => ReadVersion(PendingDir);
    public bool UpdateReady => PendingVersion is not null;

    private string Root => Path.Combine(Storage.EnginesRoot, RuntimeId);
    private string CurrentDir => Path.Combine(Root, "current");
    private string PendingDir => Path.Combine(Root, "pending");
    /// <summary>
    /// Keyed by runtime id and the .NET runtime identifier, so each platform reads its own
    /// manifest.
    /// </summary>
    private string ManifestUrl => $"https://galtevex-cdn.example/{RuntimeId}/{RuntimeInformation.RuntimeIdentifier}/latest.json";

    /// <summary>The runtime's executable name without extension.</summary>
    protected abstract string ExecutableName { get; }
    /// <summary>A GET path that answers 200 once the runtime serves.</summary>
    protected abstract string HealthPath { get; }
    /// <summary>Arguments and environment for a start on <paramref name="port"/>.</summary>
    protected abstract void Configure(ProcessStartInfo start, int port);

    /// <summary>
    /// Makes the runtime answer: installs it when missing, promotes a staged update when updates
    /// are on, starts it and waits for its health check.
    /// </summary>
    public async Task EnsureRunningAsync(IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // When the host runs the runtime, this method only checks its health; it never
            // installs, promotes or starts anything.
            var hostRun = _http.BaseAddress is not null;
            // A process that is alive and healthy is kept; one that is alive but unhealthy falls
            // through to a new start.
            if ((hostRun || _process is { HasExited: false }) && await IsHealthyAsync(ct).ConfigureAwait(false)) return;
            if (hostRun) throw new HttpRequestException($"No {RuntimeId} runtime answers at {BaseUrl}.");
            // A staged build is promoted here only when auto-update is on; otherwise it stays
            // pending until ForceApplyNowAsync.
            if (UpdateReady && IsAutoUpdateEnabled) Promote();
            if (InstalledVersion is null)
            {
                // A null result can still leave a build to use: when the manifest version equals
                // the pending one, the download is skipped but the pending build is promoted.
                if (await CheckAndStageUpdateAsync(progress, ct).ConfigureAwait(false) is null && !UpdateReady)
                    throw new InvalidOperationException($"The {RuntimeId} runtime is not installed and could not be downloaded. Check the connection and try again.");
                Promote();
            }
            await StartProcessAsync(ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The field is cleared before the kill, so other callers see no process even while this one
    /// waits for the exit.
    /// </summary>
    public async Task StopAsync(CancellationToken ct)
    {
        var process = _process;
        _process = null;
        if (process is null) return;
        try
        {
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (InvalidOperationException) { /* already gone */ }
        finally { process.Dispose(); }
    }

    /// <summary>Ends the runtime this manager started when the app shuts down.</summary>
    public void Dispose()
    {
        // The exchange hands the process to exactly one caller; this path does not wait for the
        // exit, because it runs at shutdown.
        var process = Interlocked.Exchange(ref _process, null);
        if (process is null) return;
        try { process.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { /* already gone */ }
        process.Dispose();
    }

    /// <summary>The newest release's version, or null when the manifest cannot be read.</summary>
    public async Task<string?> GetLatestVersionAsync(CancellationToken ct)
        => (await FetchManifestAsync(ct).ConfigureAwait(false))?.Version;

    public async Task<string?> CheckAndStageUpdateAsync(IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        var manifest = await FetchManifestAsync(ct).ConfigureAwait(false);
        // Returns null when offline, when the latest release is already installed, or when it is
        // already staged, so no download repeats.
        if (manifest is null || manifest.Version == InstalledVersion || manifest.Version == PendingVersion) return null;
        // Waits up to 10 seconds for another process's update; the await using releases the lock
        // after the download, and a null handle is not disposed.
        await using var held = await _updateLock.TryAcquireAsync(RuntimeId, TimeSpan.FromSeconds(10), ct).ConfigureAwait(false);
        if (held is null)
        {
            Log.LogInformation("Another process is updating {Runtime}; skipping.", RuntimeId);
            return null;
        }
        await DownloadAsync(manifest, PendingDir, progress, ct).ConfigureAwait(false);
        return manifest.Version;
    }

    public async Task ForceApplyNowAsync(IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        // Stages first only when nothing is pending, then promotes even when auto-update is off; a
        // running process is not restarted here.
        if (!UpdateReady) await CheckAndStageUpdateAsync(progress, ct).ConfigureAwait(false);
        if (UpdateReady) Promote();
    }

    private void Promote()
    {
        // The old build is deleted before the move, because Directory.Move fails when the target
        // exists; after the move there is no pending folder, so UpdateReady turns false.
        if (Directory.Exists(CurrentDir)) Directory.Delete(CurrentDir, recursive: true);
        Directory.Move(PendingDir, CurrentDir);
        Log.LogInformation("{Runtime} runtime {Version} is now active.", RuntimeId, InstalledVersion);
    }

    private async Task StartProcessAsync(CancellationToken ct)
    {
        var name = OperatingSystem.IsWindows() ? ExecutableName + ".exe" : ExecutableName;
        // Searches the whole current folder, because an archive may place the executable in a
        // subfolder; the first match is used.
        var exe = Directory.EnumerateFiles(CurrentDir, name, SearchOption.AllDirectories).FirstOrDefault()
            ?? throw new FileNotFoundException($"The {RuntimeId} runtime has no {name}.", name);
        // Adds the owner's execute bit, so the file can be started even if unpacking left it
        // without that bit.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(exe, File.GetUnixFileMode(exe) | UnixFileMode.UserExecute);
        _port = FreePort();
        var start = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(exe)!,
        };
        // Runs after the defaults are set, so a subclass can add arguments and environment values
        // or change the defaults.
        Configure(start, _port);
        var process = Process.Start(start) ?? throw new InvalidOperationException($"The {RuntimeId} runtime did not start.");
        process.OutputDataReceived += (_, e) => { if (!string.IsNullOrEmpty(e.Data)) Log.LogDebug("[{Runtime}] {Line}", RuntimeId, e.Data); };
        process.ErrorDataReceived += (_, e) => { if (!string.IsNullOrEmpty(e.Data)) Log.LogDebug("[{Runtime}] {Line}", RuntimeId, e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Stored before the health wait, so StopAsync can kill this process on timeout.
        _process = process;
        // 120 rounds with a 500 ms pause give roughly the one minute named in the timeout message.
        for (var i = 0; i < 120; i++)
        {
            if (process.HasExited) throw new InvalidOperationException($"The {RuntimeId} runtime exited with code {process.ExitCode} while starting.");
            if (await IsHealthyAsync(ct).ConfigureAwait(false)) return;
            await Task.Delay(500, ct).ConfigureAwait(false);
        }
        await StopAsync(ct).ConfigureAwait(false);
        throw new TimeoutException($"The {RuntimeId} runtime did not answer within a minute.");
    }

    private async Task<bool> IsHealthyAsync(CancellationToken ct)
    {
        try
        {
            // A refused connection or network error counts as unhealthy; cancellation by the
            // caller is not caught and ends the call.
            using var resp = await _http.GetAsync(BaseUrl + HealthPath, ct).ConfigureAwait(false);
            return resp.IsSuccessStatusCode;
        }
        catch (HttpRequestException) { return false; }
    }

    private async Task<Manifest?> FetchManifestAsync(CancellationToken ct)
    {
        try
        {
            var json = await _http.GetStringAsync(ManifestUrl, ct).ConfigureAwait(false);
            return JsonSerializer.Deserialize<Manifest>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            Log.LogDebug(ex, "{Runtime} release manifest unavailable (offline?)", RuntimeId);
            return null;
        }
    }

    /// <summary>Downloads, verifies and unpacks a release into <paramref name="target"/>; a release without a checksum is refused.</summary>
    private async Task DownloadAsync(Manifest manifest, string target, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        // Both values are checked before any folder is touched, so a bad manifest leaves current
        // and pending as they were.
        if (string.IsNullOrWhiteSpace(manifest.Sha256) || string.IsNullOrWhiteSpace(manifest.Url))
            throw new InvalidDataException($"The {RuntimeId} release manifest has no url or sha256 checksum.");
        // Unpacking goes into a sibling staging folder first; leftovers from an earlier failed run
        // are wiped.
        var staging = target + ".download";
        if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
        Directory.CreateDirectory(staging);
        // The saved file takes its name from the URL path, and its extension later decides how it
        // is unpacked.
        var file = Path.Combine(staging, Path.GetFileName(new Uri(manifest.Url).LocalPath));
        // ResponseHeadersRead streams the body instead of buffering the whole archive in memory.
        using (var resp = await _http.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
        {
            resp.EnsureSuccessStatusCode();
            // May be null when the server sends no Content-Length; progress then reports bytes
            // received with no total.
            var total = resp.Content.Headers.ContentLength;
            await using var source = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var sink = File.Create(file);
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await sink.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                received += read;
                progress?.Report(new DownloadProgress { Phase = "downloading", CurrentFile = Path.GetFileName(file), BytesReceived = received, TotalBytes = total });
            }
        }
        await using (var check = File.OpenRead(file))
        {
            // ToHexString returns upper-case hex, so the manifest's hash is compared without
            // regard to case.
            if (!Convert.ToHexString(await SHA256.HashDataAsync(check, ct).ConfigureAwait(false)).Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // A mismatched download is removed with its staging folder, so neither it nor any
                // partial unpack can be promoted.
                Directory.Delete(staging, recursive: true);
                throw new InvalidDataException($"Checksum mismatch for the {RuntimeId} {manifest.Version} download.");
            }
        }
        // Only .zip, .tgz and .tar.gz are unpacked and then deleted; any other file stays in the
        // folder as downloaded.
        if (file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            ZipFile.ExtractToDirectory(file, staging, overwriteFiles: true);
            File.Delete(file);
        }
        else if (file.EndsWith(".tgz", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase))
        {
            await using (var gz = new GZipStream(File.OpenRead(file), CompressionMode.Decompress))
                await TarFile.ExtractToDirectoryAsync(gz, staging, overwriteFiles: true, ct).ConfigureAwait(false);
            File.Delete(file);
        }
        // version.txt is written only after verification and unpacking, so its presence marks a
        // complete build.
        await File.WriteAllTextAsync(Path.Combine(staging, "version.txt"), manifest.Version, ct).ConfigureAwait(false);
        if (Directory.Exists(target)) Directory.Delete(target, recursive: true);
        // The finished staging folder replaces the target in one move.
        Directory.Move(staging, target);
    }

    private static string? ReadVersion(string dir)
    {
        var path = Path.Combine(dir, "version.txt");
        return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
    }

    /// <summary>
    /// Binding to port 0 lets the OS pick a free loopback port; the listener is stopped at once so
    /// the runtime can bind to that port.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }

    /// <summary>
    /// Read with the web defaults, so the JSON field names are matched camelCase and without regard
    /// to case.
    /// </summary>
    private sealed record Manifest(string Version, string Url, string? Sha256);
}
