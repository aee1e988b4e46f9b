/*
 * Downloads a URL into a ".part" file beside the destination, resuming from the part file's length
 * with an HTTP Range request, reporting progress per chunk, checking an optional SHA256 and then
 * moving the part file into place. Concurrent requests for the same URL and destination share one
 * running download through a dictionary of lazily started tasks. The engine update methods read a
 * JSON manifest for a version, URL and checksum and pass the latter two to the resumable download.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Storage;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Engine.Downloads;

/// <summary>
/// Resumable, streaming model downloads with SHA256 verification and live progress.
/// </summary>
public sealed class DownloadManager
{
    private readonly HttpClient _http;
    private readonly ISharedStorage _storage;
    private readonly ILogger<DownloadManager> _log;
    private const string EngineUpdateManifest = "https://galtevex-cdn.example/engine-host/latest.json";
    /// <summary>
    /// Keyed by URL plus full destination path, case-insensitively; ExecutionAndPublication makes
    /// sure only one core download starts even if GetOrAdd races and builds two Lazy values.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task>> _activeDownloads = new(StringComparer.OrdinalIgnoreCase);

    public DownloadManager(HttpClient http, ISharedStorage storage, ILogger<DownloadManager> log)
    { _http = http; _storage = storage; _log = log; }

    /// <summary>
    /// Yields the manifest's "version" string, or null on any failure, including a missing
    /// property, a parse error or cancellation, since all exceptions are caught.
    /// </summary>
    public async Task<string?> CheckEngineUpdateAsync(CancellationToken ct)
    {
        try
        {
            var json = await _http.GetStringAsync(EngineUpdateManifest, ct);
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty("version", out var v) ? v.GetString() : null;
        }
        catch (Exception ex) { _log.LogDebug(ex, "Engine update check failed (offline?)"); return null; }
    }

    /// <summary>
    /// A missing "url" makes GetProperty throw; a missing or blank "sha256" throws
    /// InvalidDataException, so an update is never saved unverified. The file name is the URL
    /// path's last segment, e.g. "/files/host.zip" gives "host.zip".
    /// </summary>
    public async Task DownloadEngineUpdateAsync(string targetDir, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        var json = await _http.GetStringAsync(EngineUpdateManifest, ct);
        using var doc = JsonDocument.Parse(json);
        var url = doc.RootElement.GetProperty("url").GetString()!;
        var sha = doc.RootElement.TryGetProperty("sha256", out var shaEl) ? shaEl.GetString() : null;
        if (string.IsNullOrWhiteSpace(sha))
            throw new InvalidDataException("Engine update manifest does not provide a sha256 checksum");
        var fileName = Path.GetFileName(new Uri(url).LocalPath);
        var dest = Path.Combine(targetDir, fileName);
        await DownloadFileResumableAsync(url, dest, sha, progress, ct);
    }

    public async Task DownloadFileResumableAsync(string url, string destPath, string? sha256Hex,
        IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        // A caller that joins a running download gets the progress reporter and cancellation token
        // of the first caller, not its own.
        var key = url + "|" + Path.GetFullPath(destPath);
        var lazy = _activeDownloads.GetOrAdd(key, _ =>
            new Lazy<Task>(() => DownloadFileResumableCoreAsync(url, destPath, sha256Hex, progress, ct),
                           LazyThreadSafetyMode.ExecutionAndPublication));

        try
        {
            await lazy.Value;
        }
        finally
        {
            // Removes the entry only once finished, failed or cancelled, so a retry starts afresh;
            // the key-value overload removes it only if it still holds this same Lazy, sparing a
            // newer download under the same key.
            if (lazy.IsValueCreated && lazy.Value.IsCompleted)
                _activeDownloads.TryRemove(new KeyValuePair<string, Lazy<Task>>(key, lazy));
        }
    }

    private async Task DownloadFileResumableCoreAsync(string url, string destPath, string? sha256Hex,
        IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        var partPath = destPath + ".part";
        // The part file's current length is the resume offset.
        long existing = File.Exists(partPath) ? new FileInfo(partPath).Length : 0;

        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (existing > 0) req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(existing, null);
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);

        if (!resp.IsSuccessStatusCode)
        {
            // 416 means the saved part cannot be resumed, so it is deleted and the download
            // restarts from byte zero.
            if (resp.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable && existing > 0)
            {
                try { if (File.Exists(partPath)) File.Delete(partPath); } catch { /* ignore, fallback will overwrite */ }
                await DownloadFileResumableCoreAsync(url, destPath, sha256Hex, progress, ct);
                return;
            }
            resp.EnsureSuccessStatusCode();
        }

        // A 200 reply to a Range request carries the whole body, so the offset is reset and
        // FileMode.Create below truncates the stale part.
        if (resp.StatusCode != System.Net.HttpStatusCode.PartialContent && existing > 0) existing = 0;
        // Null when Content-Length is absent; otherwise e.g. 400 bytes already on disk plus 600
        // sent gives 1000.
        long? total = resp.Content.Headers.ContentLength + existing;

        using var stream = await resp.Content.ReadAsStreamAsync(ct);
        await using var fs = new FileStream(partPath, existing > 0 ? FileMode.Append : FileMode.Create,
                                            FileAccess.Write, FileShare.None, 81920, useAsync: true);
        var buffer = new byte[81920];
        long received = existing;
        var startedUtc = DateTime.UtcNow;
        int read;
        while ((read = await stream.ReadAsync(buffer, ct)) > 0)
        {
            await fs.WriteAsync(buffer.AsMemory(0, read), ct);
            received += read;
            var elapsedSec = (DateTime.UtcNow - startedUtc).TotalSeconds;
            // Speed counts only bytes of this session; e.g. total 1000, received 500 at 100 B/s
            // estimates 5 seconds left.
            var bps = elapsedSec > 0 ? (received - existing) / elapsedSec : 0;
            progress?.Report(new DownloadProgress
            {
                Phase = "downloading",
                CurrentFile = Path.GetFileName(destPath),
                BytesReceived = received,
                TotalBytes = total,
                BytesPerSecond = bps,
                EstimatedTimeRemaining = total > 0 && bps > 0 ? TimeSpan.FromSeconds((total.Value - received) / bps) : null,
            });
        }

        // The part file is closed (and flushed) before it is hashed and moved.
        await fs.DisposeAsync();

        // Verify before finalizing so a corrupt file is never "activated later".
        if (!string.IsNullOrEmpty(sha256Hex))
        {
            string actual;
            using (var sha = System.Security.Cryptography.SHA256.Create())
            await using (var verifyStream = File.OpenRead(partPath))
            {
                var hashBytes = await sha.ComputeHashAsync(verifyStream, ct);
                actual = Convert.ToHexString(hashBytes);
            }

            // Convert.ToHexString yields uppercase, so the comparison ignores case.
            if (!actual.Equals(sha256Hex, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(partPath);
                throw new InvalidDataException($"Checksum mismatch for {Path.GetFileName(destPath)}");
            }
        }

        // File.Move fails if the destination exists, so an older copy is removed first.
        if (File.Exists(destPath)) File.Delete(destPath);
        File.Move(partPath, destPath);
        _log.LogInformation("Downloaded {File} ({Bytes} bytes)", Path.GetFileName(destPath), new FileInfo(destPath).Length);
    }
}
