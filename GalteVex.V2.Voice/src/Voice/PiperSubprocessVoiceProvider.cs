using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using GalteVex.V2.Audio.Capture;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Core.Voice;

namespace GalteVex.V2.Voice;

/// <summary>
/// Piper run as a child process (<c>{Runtimes}/piper/piper</c>) over the voice files of
/// <see cref="PiperVoiceAssets"/>: the text goes in on stdin, raw PCM16 mono at the voice's sample
/// rate comes back on stdout and is streamed as a WAV whose header does not know its length yet.
/// It serves the Pro Piper voices, so it declares a paid tier; the free voice passes on the
/// free-model policy.
/// </summary>
public sealed class PiperSubprocessVoiceProvider(ISharedStorage storage, HttpClient http) : IVoiceSynthesisProvider
{
    public string Id => VoiceCatalog.PiperRuntime;

    public LicenseTier RequiredTier => LicenseTier.ProMonthly;

    /// <summary>The Piper executable inside the runtimes folder.</summary>
    public string ExecutablePath =>
        Path.Combine(storage.Runtimes, "piper", OperatingSystem.IsWindows() ? "piper.exe" : "piper");

    public bool CanHandle(ModelKey model) =>
        string.Equals(model.RuntimeId, VoiceCatalog.PiperRuntime, StringComparison.OrdinalIgnoreCase);

    public Task<IReadOnlyList<VoiceDescriptor>> GetVoicesAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<VoiceDescriptor>>(VoiceCatalog.Seed.Where(v => CanHandle(v.Key))
            .Select(v => new VoiceDescriptor(v.Key, v.Voice, v.DisplayName)).ToList());

    public async IAsyncEnumerable<byte[]> SynthesizeStreamAsync(VoiceSynthesisRequest request,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        PiperVoiceFiles voice = await PiperVoiceAssets.EnsureVoiceAsync(storage, http, request.Model, null, ct).ConfigureAwait(false);
        var start = new ProcessStartInfo(ExecutablePath)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // Piper's length scale is the inverse of speed: 2.0 speaks at half speed.
        foreach (string arg in new[] { "--model", voice.OnnxPath, "--config", voice.OnnxJsonPath, "--output_raw",
                     "--length_scale", (1.0 / (request.Speed > 0 ? request.Speed : 1.0)).ToString(CultureInfo.InvariantCulture) })
            start.ArgumentList.Add(arg);

        using Process process = Process.Start(start) ?? throw new InvalidOperationException($"Piper did not start from '{ExecutablePath}'.");
        try
        {
            // stderr is drained alongside, and the text is fed while stdout is read, so neither
            // pipe can fill up and stall Piper.
            Task<string> errors = process.StandardError.ReadToEndAsync(ct);
            Task feed = FeedAsync(process.StandardInput, request.Text, ct);
            yield return WavAudio.Header(voice.SampleRate, 1, 16, 0);
            var buffer = new byte[16 * 1024];
            int n;
            while ((n = await process.StandardOutput.BaseStream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                yield return buffer[..n];
            await feed.ConfigureAwait(false);
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"Piper exited with code {process.ExitCode}: {(await errors.ConfigureAwait(false)).Trim()}");
        }
        finally
        {
            // A caller that stops listening (or cancels) ends the child too.
            if (!process.HasExited) process.Kill(entireProcessTree: true);
        }
    }

    private static async Task FeedAsync(StreamWriter stdin, string text, CancellationToken ct)
    {
        await stdin.WriteLineAsync(text.AsMemory(), ct).ConfigureAwait(false);
        stdin.Close();
    }

    public Task<EnginePrerequisiteSummary> CheckPrerequisitesAsync(ModelKey model, CancellationToken ct = default) =>
        Task.FromResult(File.Exists(ExecutablePath)
            ? EnginePrerequisiteSummary.Ok()
            : EnginePrerequisiteSummary.NotImplemented($"Piper is not installed (expected at '{ExecutablePath}')."));

    public Task DownloadAsync(ModelKey model, IProgress<DownloadProgress>? progress = null, CancellationToken ct = default) =>
        PiperVoiceAssets.EnsureVoiceAsync(storage, http, model, progress, ct);

    public Task<bool> IsInstalledAsync(ModelKey model, CancellationToken ct = default) =>
        Task.FromResult(PiperVoiceAssets.IsInstalled(storage, model));
}
