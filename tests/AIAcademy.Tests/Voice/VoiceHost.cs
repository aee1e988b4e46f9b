using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using AIAcademy.Tests.AppServices;
using GalteVex.V2.AppServer.Client;
using GalteVex.V2.Audio.Capture;
using GalteVex.V2.Audio.Playback;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Core.Vision;
using GalteVex.V2.Core.Voice;
using GalteVex.V2.Licensing.Lease;
using GalteVex.V2.Vision;
using GalteVex.V2.Voice;
using GalteVex.V2.VoiceGeneration.Core;
using Microsoft.Extensions.DependencyInjection;
using NAudio.Wave;

namespace AIAcademy.Tests.Voice;

/// <summary>
/// The voice composition of AddAIAcademy (AddVoiceGenerationCore, AddAudioPlayback) over the app
/// services, the App Server client (008) and the program's lease licence, which stays Free (no key
/// is ever accepted). SDL's disk driver stands in for the sound card: what the SDL sink plays is
/// written to <see cref="SdlOutput"/>.
/// </summary>
internal static class VoiceHost
{
    public static readonly string SdlOutput = Path.Combine(Path.GetTempPath(), $"aiacademy-sdl-{Environment.ProcessId}.raw");

    public static ServiceProvider Build(Uri standIns, Action<IServiceCollection>? more = null)
    {
        var services = AppCore.Services(AppCore.Configuration(standIns), AppCore.TempRoot());
        services.Configure<LicenseOptions>(_ => { });
        LeaseLicensingExtensions.AddV2LeaseLicensing(services, AppCore.AppId);
        services.AddV2AppServerClient(new V2AppServerClientOptions { AppId = AppCore.AppId });
        more?.Invoke(services);
        services.AddVoiceGenerationCore();
        services.AddAudioPlayback();
        return services.BuildServiceProvider();
    }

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

    /// <summary>A mono PCM16 sine of <paramref name="samples"/> samples.</summary>
    public static byte[] Tone(int samples, double hz, int sampleRate)
    {
        var pcm = new byte[samples * 2];
        for (var i = 0; i < samples; i++)
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2), (short)(8000 * Math.Sin(2 * Math.PI * hz * i / sampleRate)));
        return pcm;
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

/// <summary>
/// Plays a Piper engine: it serves Pro Piper voices, so it declares a paid tier and the free voice
/// passes on the free-model policy. It speaks a 60 ms-a-character tone, streamed as a WAV whose
/// header does not know its length yet.
/// </summary>
internal sealed class TonePiperProvider : IVoiceSynthesisProvider
{
    public int Calls;

    public string Id => "piper";
    public bool CanHandle(ModelKey model) => model.RuntimeId == VoiceCatalog.PiperRuntime;
    public LicenseTier RequiredTier => LicenseTier.ProMonthly;

    public Task<IReadOnlyList<VoiceDescriptor>> GetVoicesAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<VoiceDescriptor>>(VoiceCatalog.Seed.Where(v => CanHandle(v.Key))
            .Select(v => new VoiceDescriptor(v.Key, v.Voice, v.DisplayName)).ToList());

    public async IAsyncEnumerable<byte[]> SynthesizeStreamAsync(VoiceSynthesisRequest request, [EnumeratorCancellation] CancellationToken ct = default)
    {
        Interlocked.Increment(ref Calls);
        var pcm = VoiceHost.Tone((int)(22050 * 0.06 * request.Text.Length / request.Speed), 220, 22050);
        yield return WavAudio.Header(22050, 1, 16, 0);
        foreach (var chunk in pcm.Chunk(4096))
        {
            await Task.Yield();
            yield return chunk;
        }
    }

    public Task<EnginePrerequisiteSummary> CheckPrerequisitesAsync(ModelKey model, CancellationToken ct = default) =>
        Task.FromResult(EnginePrerequisiteSummary.Ok());

    public Task DownloadAsync(ModelKey model, IProgress<DownloadProgress>? progress = null, CancellationToken ct = default) =>
        Task.CompletedTask;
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

/// <summary>
/// Plays system-output capture: "what the machine plays" is a WAV file, delivered like WASAPI
/// loopback in 100 ms buffers of the file's own format and converted to mono 16 kHz PCM16.
/// </summary>
internal sealed class WavLoopbackFactory(string path) : IAudioCaptureSourceFactory
{
    public bool IsAvailable(AudioInputKind kind) => kind == AudioInputKind.Loopback;
    public IAudioCaptureSource Create(AudioInputKind kind) => Create(kind, null);
    public IAudioCaptureSource Create(AudioInputKind kind, string? deviceId) => new Source(path);
    public IReadOnlyList<AudioCaptureDevice> GetDevices(AudioInputKind kind) => [new(path, "Loopback: " + Path.GetFileName(path), kind)];

    private sealed class Source(string path) : IAudioCaptureSource
    {
        private readonly PcmStream _stream = new();
        public AudioInputKind Kind => AudioInputKind.Loopback;

        public Stream Start(CancellationToken ct = default)
        {
            var wav = File.ReadAllBytes(path);
            WavAudio.TryReadFormat(wav, out var rate, out var channels, out var bits, out var offset, out var length);
            var format = new WaveFormat(rate, bits, channels);
            _ = Task.Run(() =>
            {
                for (var at = 0; at < length && !ct.IsCancellationRequested; at += format.AverageBytesPerSecond / 10)
                {
                    var buffer = wav.AsSpan(offset + at, Math.Min(format.AverageBytesPerSecond / 10, length - at)).ToArray();
                    var pcm = AudioConverter.ToMono16kPcm16(buffer, buffer.Length, format);
                    _stream.Push(pcm, 0, pcm.Length);
                }
                _stream.CompleteWriting();
            }, ct);
            return _stream;
        }

        public Task StopAsync()
        {
            _stream.CompleteWriting();
            return Task.CompletedTask;
        }

        public ValueTask DisposeAsync() => new(StopAsync());
    }
}
