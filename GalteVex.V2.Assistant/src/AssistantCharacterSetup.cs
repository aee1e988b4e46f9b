/*
 * Downloads a zipped archive of the character pack from GitHub into a temp file, extracts it to a
 * temp folder, finds the character folders inside, and hands each one to
 * AssistantCharacterStore.ImportFolder. InstallFromClippyJsAsync drives the whole path, with
 * DownloadAsync and FindCharacterFolders as its steps. Progress moves through fixed bands: 0.02 to
 * 0.55 while downloading, 0.55 at extraction, 0.6 to 0.98 across installs and 1.0 at the end. Both
 * temp paths are deleted in a finally block once the install returns, fails or is cancelled.
 */
namespace GalteVex.V2.Assistant;

/// <summary>
/// First-run setup: downloads the open-source <c>clippy.js</c> character pack from GitHub and
/// installs every character into the store.
/// </summary>
public sealed class AssistantCharacterSetup
{
    // Try the repo's default branch under both possible names.
    private static readonly string[] ZipUrls =
    {
        "https://codeload.github.com/clippyjs/clippy.js/zip/refs/heads/master",
        "https://codeload.github.com/clippyjs/clippy.js/zip/refs/heads/main",
    };

    public const string SourceRepoUrl = "https://github.com/clippyjs/clippy.js";

    /// <summary>
    /// One client shared by every instance built without an injected one.
    /// </summary>
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromMinutes(5) };

    private readonly AssistantCharacterStore _store;
    private readonly HttpClient _http;

    /// <summary>
    /// A caller may pass its own HttpClient; null falls back to the shared static client, which
    /// this class never disposes.
    /// </summary>
    public AssistantCharacterSetup(AssistantCharacterStore store, HttpClient? http = null)
    {
        _store = store;
        _http = http ?? SharedHttp;
    }

    /// <summary>
    /// Downloads the pack, extracts it, and imports every character folder. Reports progress as
    /// a 0..1 fraction plus a human-readable status line.
    /// </summary>
    public async Task<IReadOnlyList<AssistantCharacter>> InstallFromClippyJsAsync(
        IProgress<AssistantSetupProgress>? progress, CancellationToken ct = default)
    {
        // Fresh GUIDs keep concurrent or leftover runs from colliding on the zip file or the
        // extraction folder.
        string tempZip = Path.Combine(Path.GetTempPath(), $"galtevex-clippyjs-{Guid.NewGuid():N}.zip");
        string tempDir = Path.Combine(Path.GetTempPath(), $"galtevex-clippyjs-{Guid.NewGuid():N}");
        try
        {
            progress?.Report(new AssistantSetupProgress(0.02, "Contacting github.com/clippyjs/clippy.js…"));
            await DownloadAsync(tempZip, progress, ct);

            progress?.Report(new AssistantSetupProgress(0.55, "Extracting…"));
            Directory.CreateDirectory(tempDir);
            System.IO.Compression.ZipFile.ExtractToDirectory(tempZip, tempDir, overwriteFiles: true);

            var found = FindCharacterFolders(tempDir);
            // An archive with no folder matching the agent.js plus map.png rule fails the install
            // instead of reporting zero characters installed.
            if (found.Count == 0)
                throw new InvalidOperationException("The download didn't contain any character folders (agent.js + map.png).");

            var installed = new List<AssistantCharacter>();
            for (int i = 0; i < found.Count; i++)
            {
                // Cancellation is checked only between folders, so a folder already being imported
                // finishes first.
                ct.ThrowIfCancellationRequested();
                string name = Path.GetFileName(found[i]);
                // Installs spread over 0.6 to just under 0.98: with 10 folders, the sixth (i = 5)
                // reports 0.6 + 0.38 * 5 / 10 = 0.79.
                progress?.Report(new AssistantSetupProgress(0.6 + 0.38 * i / found.Count, $"Installing {name}…"));
                // ImportFolder returns failures as a result instead of throwing, so a bad folder
                // is skipped, the rest still install, and only successful characters are returned.
                var result = _store.ImportFolder(found[i]);
                if (result.Ok && result.Character is not null) installed.Add(result.Character);
            }

            _store.Refresh();
            progress?.Report(new AssistantSetupProgress(1.0, $"Installed {installed.Count} character(s)."));
            return installed;
        }
        finally
        {
            // TryDelete swallows errors, such as a zip that was never created.
            TryDelete(() => File.Delete(tempZip));
            TryDelete(() => Directory.Delete(tempDir, recursive: true));
        }
    }

    /// <summary>
    /// Tries each archive URL in order and returns after the first complete copy; a non-success
    /// status or a thrown error is remembered and the next URL is tried, while cancellation
    /// propagates at once. When every URL fails, the last error becomes the inner exception.
    /// </summary>
    private async Task DownloadAsync(string destPath, IProgress<AssistantSetupProgress>? progress, CancellationToken ct)
    {
        Exception? last = null;
        foreach (string url in ZipUrls)
        {
            try
            {
                // ResponseHeadersRead returns as soon as headers arrive, so the body is streamed
                // to disk in chunks rather than buffered whole.
                using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
                if (!response.IsSuccessStatusCode)
                {
                    last = new HttpRequestException($"{(int)response.StatusCode} from {url}");
                    continue;
                }

                long? total = response.Content.Headers.ContentLength;
                await using var remote = await response.Content.ReadAsStreamAsync(ct);
                // File.Create truncates, so a partial file left by an earlier failed URL is
                // overwritten.
                await using var local = File.Create(destPath);
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await remote.ReadAsync(buffer, ct)) > 0)
                {
                    await local.WriteAsync(buffer.AsMemory(0, read), ct);
                    received += read;
                    // With a known length the download fills 0.02 to 0.55: half of the body gives
                    // 0.02 + 0.53 * 0.5 = 0.285. Without a length, a fixed 0.3 is reported.
                    double fraction = total is > 0 ? 0.02 + 0.53 * received / total.Value : 0.3;
                    // Integer division shows whole megabytes, so 3.5 MB received reads as 3 MB.
                    progress?.Report(new AssistantSetupProgress(fraction, $"Downloading… {received / 1024 / 1024} MB"));
                }
                return;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                last = ex;
            }
        }
        throw new InvalidOperationException(
            "Couldn't download the clippy.js project. Check your internet connection and try again.", last);
    }

    /// <summary>
    /// Character folders live under a directory named <c>agents</c>, and each holds an
    /// <c>agent.js</c> + <c>map.png</c> pair. Hoisting detection to those two files keeps this
    /// independent of whatever upstream renames the wrapper folder this year.
    /// </summary>
    private static List<string> FindCharacterFolders(string root)
    {
        // Any directory named agents at any depth qualifies; only its immediate subfolders holding
        // both files are kept, sorted by name ignoring case so install order is the same on every
        // run.
        return Directory.EnumerateDirectories(root, "agents", SearchOption.AllDirectories)
            .SelectMany(Directory.EnumerateDirectories)
            .Where(d => File.Exists(Path.Combine(d, "agent.js")) && File.Exists(Path.Combine(d, "map.png")))
            .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static void TryDelete(Action delete)
    {
        try { delete(); } catch { /* temp cleanup is best-effort */ }
    }
}
