using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using GalteVex.V2.Audio.Playback;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Core.Vision;
using GalteVex.V2.Vision;
using GalteVex.V2.Voice;
using GalteVex.V2.VoiceGeneration.Core;
using Microsoft.Extensions.DependencyInjection;

namespace AIAcademy.Tests.Voice;

/// <summary>
/// The app as composed after the gate (its voice: AddAcademyFeature's AddVoiceGenerationCore and
/// AddAudioPlayback; its licence stays Free, no key is ever accepted). SDL's disk driver stands in
/// for the sound card: what the SDL sink plays is written to <see cref="SdlOutput"/>.
/// </summary>
internal static class VoiceHost
{
    public static readonly string SdlOutput = Path.Combine(Path.GetTempPath(), $"aiacademy-sdl-{Environment.ProcessId}.raw");

    public static ServiceProvider Build(Uri standIns, Action<IServiceCollection>? notInTheApp = null)
        => AppComposition.Compose(AppComposition.Configuration(standIns), Directory.CreateTempSubdirectory("voice-").FullName, notInTheApp);

    /// <summary>
    /// Waits until the SDL output holds <paramref name="pcm"/>. SDL plays silence whenever its queue
    /// runs dry, so zero bytes are left out on both sides before comparing.
    /// </summary>
    public static async Task<bool> ReachedSoundCardAsync(byte[] pcm)
    {
        var wanted = pcm.Where(b => b != 0).ToArray();
        for (var i = 0; i < 100; i++)
        {
            if (File.Exists(SdlOutput))
            {
                await using var file = new FileStream(SdlOutput, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var played = new MemoryStream();
                await file.CopyToAsync(played);
                if (played.ToArray().Where(b => b != 0).ToArray().AsSpan().IndexOf(wanted) >= 0) return true;
            }
            await Task.Delay(100);
        }
        return false;
    }

    /// <summary>
    /// Puts the Piper runtime where the provider runs it: the stand-in (stubs/Piper) built into
    /// <c>{Runtimes}/piper</c>, and the voice's files as fixtures in the models folder.
    /// </summary>
    public static async Task InstallPiperAsync(ISharedStorage storage, ModelKey voice, int sampleRate, [CallerFilePath] string here = "")
    {
        var (onnx, json) = PiperVoiceAssets.VoiceFiles(storage, voice);
        Directory.CreateDirectory(Path.GetDirectoryName(onnx)!);
        await File.WriteAllBytesAsync(onnx, [0]);
        await File.WriteAllTextAsync(json, "{\"audio\":{\"sample_rate\":" + sampleRate + "}}");
        var project = Path.Combine(Path.GetDirectoryName(here)!, "../../../stubs/Piper/Piper.csproj");
        using var build = Process.Start(new ProcessStartInfo("dotnet", ["build", project, "-o", Path.Combine(storage.Runtimes, "piper"),
            "--artifacts-path", Path.Combine(storage.Root, "piper-build")]) { RedirectStandardOutput = true })!;
        var log = await build.StandardOutput.ReadToEndAsync();
        await build.WaitForExitAsync();
        Assert.True(build.ExitCode == 0, log);
    }

    /// <summary>SDL reads the C environment, which Environment.SetEnvironmentVariable leaves alone on Unix; set before any SDL use.</summary>
    [ModuleInitializer]
    internal static void UseSdlDiskDriver()
    {
        if (OperatingSystem.IsWindows()) return;
        setenv("SDL_AUDIODRIVER", "disk", 1);
        setenv("SDL_DISKAUDIOFILE", SdlOutput, 1);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => File.Delete(SdlOutput);
    }

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);
}

/// <summary>Plays the local detector: a paid-tier provider for python-vision that finds nothing.</summary>
internal sealed class EmptyVisionProvider : IVisionProvider
{
    public string Id => VisionCatalog.PythonVisionRuntime;
    public bool CanHandle(ModelKey model) => model.RuntimeId == Id;
    public LicenseTier RequiredTier => LicenseTier.ProMonthly;

    public Task<VisionDetectionResult> DetectObjectsAsync(VisionDetectRequest request, CancellationToken ct = default) =>
        Task.FromResult(new VisionDetectionResult([]));

    public Task<EnginePrerequisiteSummary> CheckPrerequisitesAsync(ModelKey model, CancellationToken ct = default) =>
        Task.FromResult(EnginePrerequisiteSummary.Ok());

    public Task DownloadAsync(ModelKey model, IProgress<DownloadProgress>? progress = null, CancellationToken ct = default) =>
        Task.CompletedTask;
}
