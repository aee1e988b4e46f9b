/*
 * Locates, downloads, measures and deletes a Piper voice's two files, the .onnx model and its
 * .onnx.json config, under the shared models folder. ResolveRhasspy maps a model key to a family,
 * folder code, name and fixed quality. VoiceFiles turns that into paths, and the install, size and
 * removal helpers all build on those paths. EnsureVoiceAsync downloads whichever file is missing,
 * config first, through a .part temp file that is renamed when complete. It then reads the voice's
 * sample rate from the config.
 */
using System.Net.Http;
using System.Text.Json;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Storage;

namespace GalteVex.V2.Voice;

/// <summary>
/// The on-disk voice files for Piper (<c>rhasspy/piper-voices</c>, under
/// <c>models/piper/&lt;code&gt;/&lt;name&gt;/</c>), fetched on demand.
/// </summary>
public static class PiperVoiceAssets
{
    public const string VoicesResolveBase = "https://huggingface.co/rhasspy/piper-voices/resolve/main";

    /// <summary>Ensures the voice's <c>.onnx</c> + <c>.onnx.json</c> are on disk (downloading once) and returns their paths.</summary>
    public static async Task<PiperVoiceFiles> EnsureVoiceAsync(ISharedStorage storage, HttpClient http,
        ModelKey model, IProgress<DownloadProgress>? progress = null, CancellationToken ct = default)
    {
        // Worked example: ModelId "en_US" and VariantId "voiceA" give family "en", the folder
        // models/piper/en_US/voiceA and the stem "en_US-voiceA-medium".
        var (family, code, name, quality) = ResolveRhasspy(model);
        string dir = Path.Combine(storage.Models, "piper", code, name);
        Directory.CreateDirectory(dir);
        // This stem and folder must match what VoiceFiles builds, or IsInstalled and Remove would
        // look at other paths.
        string stem = $"{code}-{name}-{quality}";
        string onnx = Path.Combine(dir, stem + ".onnx");
        string onnxJson = Path.Combine(dir, stem + ".onnx.json");

        // Only existence is checked. Downloads land in a .part file that is renamed after the full
        // stream is read, so an interrupted run leaves no file here and the next call retries.
        if (!File.Exists(onnxJson))
            await DownloadFileAsync(http, $"{VoicesResolveBase}/{family}/{code}/{name}/{quality}/{stem}.onnx.json",
                onnxJson, "voice-config", progress, ct).ConfigureAwait(false);
        if (!File.Exists(onnx))
            await DownloadFileAsync(http, $"{VoicesResolveBase}/{family}/{code}/{name}/{quality}/{stem}.onnx",
                onnx, "voice-model", progress, ct).ConfigureAwait(false);

        // The sample rate is read from disk on every call, even when both files were already
        // present.
        return new PiperVoiceFiles(onnx, onnxJson, ReadSampleRate(onnxJson));
    }

    /// <summary>The voice's native sample rate from its config (<c>audio.sample_rate</c>, default 22050).</summary>
    public static int ReadSampleRate(string onnxJsonPath)
    {
        // Any failure, such as a missing file or invalid JSON, falls through to the default rate.
        try
        {
            using var fs = File.OpenRead(onnxJsonPath);
            using var doc = JsonDocument.Parse(fs);
            // A missing key, a non-integer value or a value of zero or less is ignored in favour
            // of the default.
            if (doc.RootElement.TryGetProperty("audio", out var audio)
                && audio.TryGetProperty("sample_rate", out var sr) && sr.TryGetInt32(out var v) && v > 0)
                return v;
        }
        catch { /* fall through to the default */ }
        return 22050;
    }

    public static (string OnnxPath, string OnnxJsonPath) VoiceFiles(ISharedStorage storage, ModelKey model)
    {
        var (_, code, name, quality) = ResolveRhasspy(model);
        string dir = Path.Combine(storage.Models, "piper", code, name);
        string stem = $"{code}-{name}-{quality}";
        return (Path.Combine(dir, stem + ".onnx"), Path.Combine(dir, stem + ".onnx.json"));
    }

    public static bool IsInstalled(ISharedStorage storage, ModelKey model)
    {
        var (onnx, json) = VoiceFiles(storage, model);
        return File.Exists(onnx) && File.Exists(json);
    }

    public static long OnDiskBytes(ISharedStorage storage, ModelKey model)
    {
        var (onnx, json) = VoiceFiles(storage, model);
        long total = 0;
        // Each file is measured on its own, so a missing file counts 0 and an error on one file
        // does not hide the other's size.
        try { if (File.Exists(onnx)) total += new FileInfo(onnx).Length; } catch { }
        try { if (File.Exists(json)) total += new FileInfo(json).Length; } catch { }
        return total;
    }

    public static void Remove(ISharedStorage storage, ModelKey model)
    {
        var (onnx, json) = VoiceFiles(storage, model);
        try { if (File.Exists(onnx)) File.Delete(onnx); } catch { }
        try { if (File.Exists(json)) File.Delete(json); } catch { }
        // Only the voice's own folder is removed, and only once it is empty; the parent piper and
        // code folders stay.
        try
        {
            string? dir = Path.GetDirectoryName(onnx);
            if (dir is not null && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
                Directory.Delete(dir);
        }
        catch { }
    }

    /// <summary>Model key → family (the part of ModelId before <c>_</c>), folder code (ModelId), name (VariantId) and quality.</summary>
    public static (string Family, string Code, string Name, string Quality) ResolveRhasspy(ModelKey model)
    {
        string code = model.ModelId;                       // e.g. en_US
        string v = model.VariantId;
        // The family is the text before the first underscore, so "en_US" becomes "en", while a
        // code with no underscore such as "fr" is its own family.
        string family = code.Contains('_') ? code[..code.IndexOf('_')] : code; // "en"
        string name = v;                                   // folder name
        // Quality is fixed, so every voice resolves to its medium-quality files.
        string quality = "medium";
        return (family, code, name, quality);
    }

    private static async Task DownloadFileAsync(HttpClient http, string url, string dest, string phase,
        IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        progress?.Report(new DownloadProgress { Phase = phase, LogLine = $"Downloading {Path.GetFileName(dest)}…", IsLogOnly = true });
        // Reading only the headers first lets the body stream through a 64 KiB buffer instead of
        // being buffered whole in memory.
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        // This is null when the server sends no length, and progress then reports an unknown
        // total.
        long? total = resp.Content.Headers.ContentLength;
        await using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // File.Create truncates any stale .part left by an earlier interrupted attempt.
        string tmp = dest + ".part";
        long received = 0;
        var buffer = new byte[64 * 1024];
        await using (var fs = File.Create(tmp))
        {
            int n;
            while ((n = await src.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false)) > 0)
            {
                await fs.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                received += n;
                progress?.Report(new DownloadProgress { Phase = phase, BytesReceived = received, TotalBytes = total });
            }
        }
        // The rename happens only after the write stream is closed; overwrite replaces any file
        // already at the destination.
        File.Move(tmp, dest, overwrite: true);
    }
}
