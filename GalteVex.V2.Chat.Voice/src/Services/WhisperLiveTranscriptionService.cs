using Microsoft.Extensions.Logging;
using Whisper.net;

namespace GalteVex.V2.Chat.Voice.Services;

/// <summary>
/// Live captions with the Whisper <c>base.en</c> model: every few seconds the audio captured since the
/// last pass (16-bit mono PCM at 16 kHz, Whisper's own rate) is transcribed and each segment raised as a
/// chunk. The model is fetched on first use; without it the call goes on without captions.
/// </summary>
public sealed class WhisperLiveTranscriptionService(
    IWhisperModelManager models, ILogger<WhisperLiveTranscriptionService> log) : ILiveTranscriptionService
{
    private const int SampleRate = 16_000;
    private static readonly TimeSpan Window = TimeSpan.FromSeconds(4);

    private CancellationTokenSource? _cts;
    private Task _pump = Task.CompletedTask;

    public event EventHandler<LocalTranscriptChunk>? ChunkProduced;

    public async Task StartAsync(Stream audio, CancellationToken ct)
    {
        await StopAsync().ConfigureAwait(false);
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = _cts.Token;
        _pump = Task.Run(() => PumpAsync(audio, token), CancellationToken.None);
    }

    public async Task StopAsync()
    {
        _cts?.Cancel();
        await _pump.ConfigureAwait(false);
        _cts?.Dispose();
        _cts = null;
    }

    private async Task PumpAsync(Stream audio, CancellationToken ct)
    {
        try
        {
            using var factory = WhisperFactory.FromPath(await models.EnsureModelAsync(null, ct).ConfigureAwait(false));
            await using var processor = factory.CreateBuilder().WithLanguage("en").Build();
            long consumed = 0, samplesBefore = 0;
            while (true)
            {
                await Task.Delay(Window, ct).ConfigureAwait(false);
                var pcm = await TakeNewAsync(audio, consumed, ct).ConfigureAwait(false);
                consumed += pcm.Length;
                var samples = new float[pcm.Length / 2];
                for (var i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(pcm, i * 2) / 32768f;
                if (samples.Length == 0) continue;
                await foreach (var segment in processor.ProcessAsync(samples, ct).ConfigureAwait(false))
                {
                    var text = segment.Text.Trim();
                    if (text.Length > 0)
                        ChunkProduced?.Invoke(this, new LocalTranscriptChunk(text, (int)(samplesBefore * 1000 / SampleRate + segment.Start.TotalMilliseconds)));
                }
                samplesBefore += samples.Length;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "Live transcription stopped; the call goes on without captions.");
        }
    }

    /// <summary>
    /// The bytes written since <paramref name="consumed"/>. The call keeps writing a memory stream at its
    /// end from its capture thread, holding the stream's lock, so that one is read by offset under the
    /// same lock and never repositioned; any other stream is read onwards.
    /// </summary>
    private static async Task<byte[]> TakeNewAsync(Stream audio, long consumed, CancellationToken ct)
    {
        if (audio is MemoryStream memory)
            lock (memory)
                if (memory.TryGetBuffer(out var written))
                    return written.Count > consumed ? written.AsSpan((int)consumed, (int)(written.Count - consumed) & ~1).ToArray() : [];
        var buffer = new byte[SampleRate * 2 * (int)Window.TotalSeconds];
        var read = await audio.ReadAsync(buffer, ct).ConfigureAwait(false);
        return buffer[..(read & ~1)];
    }
}
