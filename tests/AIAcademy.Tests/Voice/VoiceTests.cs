/*
 * Checks Free-tier licence gating for voice generation and vision, and checks WAV header parsing.
 * The Piper test builds a runtime into the app's storage and expects free speech with a correct
 * header, while a Pro voice throws LicenseRequiredException. The vision test wraps
 * EmptyVisionProvider in CompositeVisionService with the free-model whitelist. The last test
 * assembles WAV bytes by hand.
 */
using System.Buffers.Binary;
using GalteVex.V2.Audio.Capture;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Core.Vision;
using GalteVex.V2.Voice;
using GalteVex.V2.Vision;
using GalteVex.V2.VoiceGeneration.Core;
using Microsoft.Extensions.DependencyInjection;
using StandIn.Servers;

namespace AIAcademy.Tests.Voice;

public class VoiceTests
{
    [Fact]
    public async Task On_Free_the_free_Piper_voice_speaks_locally_and_a_paid_voice_is_refused()
    {
        var (server, standIns) = await StandInServers.StartAsync();
        await using var _ = server;
        // VoiceHost composes the app against the servers with the licence left on Free.
        using var sp = VoiceHost.Build(standIns);
        await VoiceHost.InstallPiperAsync(sp.GetRequiredService<ISharedStorage>(), VoiceCatalog.Default.Key, 16000);
        var voice = sp.GetRequiredService<IVoiceGenerationService>();
        var paid = VoiceCatalog.Seed.First(v => v.Key.RuntimeId == VoiceCatalog.PiperRuntime && v.RequiresPro);

        var wav = await voice.SpeakToBytesAsync("Hello", VoiceCatalog.Default, 1.0);
        await Assert.ThrowsAsync<LicenseRequiredException>(() => voice.SpeakToBytesAsync("Hello", paid, 1.0));

        Assert.Equal(LicenseTier.Free, sp.GetRequiredService<ILicenseService>().Tier);
        // Piper's raw PCM at the voice's own rate, under a header the service gave the real sizes.
        Assert.True(WavStreamParser.TryParseHeader(wav, out var info));
        Assert.Equal(16000, info.SampleRate);
        // The RIFF size at offset 4 counts everything after its own 8-byte header, so it equals
        // the length minus 8.
        Assert.Equal((uint)(wav.Length - 8), BinaryPrimitives.ReadUInt32LittleEndian(wav.AsSpan(4)));
    }

    [Fact]
    public async Task On_Free_a_paid_vision_model_is_refused_and_the_free_detector_runs()
    {
        using var sp = VoiceHost.Build(new Uri("http://127.0.0.1:9/"));
        // Composes the service directly, taking only the licence service from the provider.
        var vision = new CompositeVisionService([new EmptyVisionProvider()], sp.GetRequiredService<ILicenseService>(),
            new WhitelistFreeModelPolicy(VisionFreeDefaults.FreeModels));
        // Only the start of a PNG signature; EmptyVisionProvider returns no detections whatever
        // the image.
        var image = new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' };

        await vision.DetectObjectsAsync(new VisionDetectRequest(VisionCatalog.DefaultDetector.Key, image));
        var paid = VisionCatalog.Seed.First(m => m.Task == VisionTask.Detect && m.RequiredTier.IsPaid()).Key;

        await Assert.ThrowsAsync<LicenseRequiredException>(() => vision.DetectObjectsAsync(new VisionDetectRequest(paid, image)));
        // Face detection is expected to throw NotImplementedException for this model.
        await Assert.ThrowsAsync<NotImplementedException>(() => vision.DetectFacesAsync(new FaceDetectRequest(new ModelKey("cloud-vision", "faces", "default"), image)));
    }

    [Fact]
    public void A_wav_header_is_found_past_other_chunks_and_a_truncated_or_foreign_one_fails()
    {
        var header = WavAudio.Header(16000, 1, 16, 320);
        // An odd-sized LIST chunk (padded to even) between fmt and data.
        byte[] list = [.. "LIST"u8, 3, 0, 0, 0, (byte)'a', (byte)'b', (byte)'c', 0];
        // Splices the LIST chunk in after the 36 bytes of RIFF and fmt, ahead of the data chunk
        // header.
        byte[] wav = [.. header[..36], .. list, .. header[36..], .. new byte[320]];

        Assert.True(WavStreamParser.TryParseHeader(wav, out var info));
        // The data starts at 56: 36 bytes, then 12 for LIST (an 8-byte header plus 3 bytes padded
        // to 4), then the 8-byte data header.
        Assert.Equal(new WavFormatInfo(16000, 1, 16, 56), info);
        // Cutting at 50 bytes ends inside the data chunk header, which spans 48 to 56, so parsing
        // fails.
        Assert.False(WavStreamParser.TryParseHeader(wav[..50], out _));
        // Replacing the RIFF tag with ID3 makes the header foreign.
        Assert.False(WavStreamParser.TryParseHeader([.. "ID3"u8, .. wav[3..]], out _));
    }
}
