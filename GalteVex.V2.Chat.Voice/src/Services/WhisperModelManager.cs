using GalteVex.V2.Core.Storage;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Chat.Voice.Services;

/// <summary>
/// First-run downloader for the Whisper <c>base.en</c> GGML model. Lives under the shared storage
/// root (voice ▷ whisper). The 147 MB download is downloaded once and reused thereafter.
/// </summary>
public sealed class WhisperModelManager : IWhisperModelManager
{
    private const string ModelUrl =
        "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-base.en.bin";
    private const string ModelFilename = "ggml-base.en.bin";
    /// <summary>
    /// Used as the progress total only when the response has no Content-Length header.
    /// </summary>
    private const long ExpectedSize = 147_951_465L;

    private readonly ISharedStorage _storage;
    private readonly HttpClient _http;
    private readonly ILogger<WhisperModelManager> _log;

    public WhisperModelManager(ISharedStorage storage, HttpClient http, ILogger<WhisperModelManager> log)
    {
        _storage = storage;
        _http = http;
        _log = log;
    }

    /// <inheritdoc/>
    public bool IsModelInstalled => File.Exists(ModelPath);

    /// <inheritdoc/>
    public async Task<string> EnsureModelAsync(IProgress<WhisperModelProgress>? progress = null, CancellationToken ct = default)
    {
        // Checked without the lock as a fast path; the check is repeated after the lock is taken.
        if (IsModelInstalled)
            return ModelPath;

        // The model path is built here the same way as ModelPath, so IsModelInstalled looks at the
        // same file the download writes.
        var dir = _storage.Ensure(Path.Combine(_storage.Root, "voice", "whisper"));
        var modelPath = Path.Combine(dir, ModelFilename);

        // Multiple concurrent callers should never race each other through this download path.
        // The lock file acts as a coarse mutex around the download; whichever caller wins
        // downloads, the others wait in AcquireFileLockAsync, then re-check for the model file
        // on entry and short-circuit.
        using var _ = await AcquireFileLockAsync(Path.Combine(_storage.Ensure(_storage.Locks), "whisper-model.lock"), ct).ConfigureAwait(false);

        if (File.Exists(modelPath))
            return modelPath;

        // Data goes to a ".part" file first, so a cancelled or failed download never leaves a
        // partial file at modelPath that IsModelInstalled would accept.
        var tmpPath = modelPath + ".part";
        _log.LogInformation("Downloading Whisper model from {Url} → {Path}", ModelUrl, modelPath);

        using (var resp = await _http.GetAsync(ModelUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
        {
            resp.EnsureSuccessStatusCode();

            var total = resp.Content.Headers.ContentLength ?? ExpectedSize;
            await using (var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var dst = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
            {
                var buf = new byte[65_536];
                long read = 0;
                int n;
                while ((n = await src.ReadAsync(buf.AsMemory(0, buf.Length), ct).ConfigureAwait(false)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                    read += n;
                    // Fraction is bytes read over total, e.g. 73,975,732 of 147,951,465 reports
                    // 0.5.
                    progress?.Report(new WhisperModelProgress(read, total, total > 0 ? (double)read / total : 0));
                }
            }
        }

        // Runs only after both streams are closed, so the whole file is flushed before it takes
        // the model name.
        File.Move(tmpPath, modelPath);
        return modelPath;
    }

    private string ModelPath => Path.Combine(_storage.Root, "voice", "whisper", ModelFilename);

    /// <summary>
    /// Crude cross-process mutex via exclusive-share file creation. The lockfile is closed by
    /// the returned stream's Dispose; FileOptions.DeleteOnClose cleans it up automatically so
    /// no manual delete is needed.
    /// </summary>
    private static async Task<FileStream> AcquireFileLockAsync(string lockPath, CancellationToken ct)
    {
        while (true)
        {
            try
            {
                // FileShare.None makes a second opener throw IOException while this stream is
                // open, which is what serialises the callers.
                return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None,
                    bufferSize: 4096, FileOptions.DeleteOnClose);
            }
            catch (IOException)
            {
                // Cancellation is only checked between retries; Task.Delay with the token also
                // throws if cancelled during the wait.
                ct.ThrowIfCancellationRequested();
                await Task.Delay(150, ct).ConfigureAwait(false);
            }
        }
    }
}
