using AIAcademy.App;
using GalteVex.V2.AppServer.Client;
using GalteVex.V2.Audio.Capture;
using GalteVex.V2.Audio.Playback;
using GalteVex.V2.Voice;
using GalteVex.V2.VoiceGeneration.Core;
using Microsoft.Extensions.DependencyInjection;
using StandIn.Servers;

namespace AIAcademy.Tests.Voice;

public class SoundCardTests
{
    [Fact]
    public async Task Speech_from_the_voice_node_plays_through_this_platforms_sink()
    {
        var (server, standIns) = await StandInServers.StartAsync();
        await using var _ = server;
        // The program never adds the App Server client, whose session the voice node needs: added as its caller would.
        using var sp = VoiceHost.Build(standIns, s => s.AddV2AppServerClient(new V2AppServerClientOptions { AppId = AIAcademyComposition.AppId }));
        await sp.GetRequiredService<IAppServerConnection>().SetBaseUrlAsync(new Uri(standIns, "voicenode/").AbsoluteUri);
        var node = sp.GetRequiredService<RemoteVoiceGenerationService>();
        var sink = Assert.IsType<SdlStreamingPlaybackSink>(sp.GetRequiredService<IAudioPlaybackSink>());
        const string line = "Welcome to your first lesson";

        // The byte copy is fetched separately because the streamed copy is consumed by the sink
        // and cannot be inspected afterwards.
        var wav = await node.SpeakToBytesAsync(line, VoiceCatalog.Default, 1.0);
        await sink.PlayAsync(node.SpeakStreamAsync(line, VoiceCatalog.Default, 1.0));

        Assert.True(WavStreamParser.TryParseHeader(wav, out var info));
        Assert.Equal((22050, 1, 16), (info.SampleRate, info.Channels, info.BitsPerSample));
        // Only the bytes after the data offset are compared, since the sink plays PCM and not the
        // WAV header.
        Assert.True(await VoiceHost.ReachedSoundCardAsync(wav[info.DataOffset..]));
        sink.Stop();
    }

    [Fact]
    public async Task A_second_play_keeps_the_first_streams_later_chunks_off_its_device()
    {
        using var sink = new SdlStreamingPlaybackSink();
        var firstGoesOn = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var secondGoesOn = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // 4410 bytes of 16-bit mono at 22050 Hz is 2205 samples, or 0.1 s of audio.
        static byte[] Pcm(byte b) => Enumerable.Repeat(b, 4410).ToArray();
        async IAsyncEnumerable<byte[]> First()
        {
            yield return [.. WavAudio.Header(22050, 1, 16, 0), .. Pcm(0x11)];
            await firstGoesOn.Task;
            yield return Pcm(0x22);
            secondGoesOn.SetResult();
        }
        async IAsyncEnumerable<byte[]> Second()
        {
            yield return [.. WavAudio.Header(22050, 1, 16, 0), .. Pcm(0x33)];
            // This releases First, whose 0x22 chunk is yielded only now, while Second is playing;
            // First then releases Second's last chunk.
            firstGoesOn.SetResult();
            await secondGoesOn.Task;
            yield return Pcm(0x44);
        }

        var first = sink.PlayAsync(First());
        await sink.PlayAsync(Second());
        await first;

        // If 0x22 reached the device between 0x33 and 0x44, this contiguous run would not be
        // found.
        Assert.True(await VoiceHost.ReachedSoundCardAsync([.. Pcm(0x33), .. Pcm(0x44)]));
    }
}
