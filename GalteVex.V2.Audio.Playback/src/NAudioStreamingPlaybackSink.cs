/*
 * Streams a WAV response to the audio device while it is still arriving. PlayAsync collects chunks
 * until the header parses, then Start builds the buffer and output device, and EnqueueAsync feeds
 * PCM into that buffer. The device starts once the pre-roll is buffered, or when the buffer fills,
 * or when the stream ends. PlayAsync then waits on a completion source, and either the device's
 * stopped event or Stop resolves it. All shared fields are guarded by one lock, because Stop and
 * the device's stopped event can run alongside the feeding loop.
 */
namespace GalteVex.V2.Audio.Playback;

using System.Collections.Generic;
using GalteVex.V2.VoiceGeneration.Core;
using NAudio.Wave;

/// <summary>
/// Plays a streaming <c>audio/wav</c> response through a <see cref="WaveOutEvent"/> fed by a
/// <see cref="BufferedWaveProvider"/>, so the PCM chunks are consumed as they arrive.
/// Playback begins once a small pre-roll is buffered. While the response is still arriving,
/// the buffer pads with silence. At the end of the response, playback runs until the buffer
/// drains.
/// </summary>
public sealed class NAudioStreamingPlaybackSink : IAudioPlaybackSink, IDisposable
{
    /// <summary>
    /// Guards every field below, because PlayAsync, Stop and the device's PlaybackStopped callback
    /// can touch them from different threads.
    /// </summary>
    readonly object                      _gate = new();
    WaveOutEvent?                        _output;
    BufferedWaveProvider?                _buffer;
    TaskCompletionSource?                _done;
    bool                                 _started;
    int                                  _preRollBytes;

    public async Task PlayAsync(IAsyncEnumerable<byte[]> wavStream, CancellationToken ct = default)
    {
        // Ends any earlier playback and completes its wait source, so an earlier PlayAsync that is
        // still awaiting returns.
        Stop();

        // The header can span several chunks, so the bytes are gathered here and the whole prefix
        // is parsed again after each chunk.
        var acc   = new List<byte>(capacity: 64);
        var gotHdr = false;

        await foreach (var chunk in wavStream.WithCancellation(ct).ConfigureAwait(false))
        {
            if (chunk is null || chunk.Length == 0) continue;

            if (!gotHdr)
            {
                acc.AddRange(chunk);
                if (!WavStreamParser.TryParseHeader(acc.ToArray(), out var info))
                    continue;

                Start(info);
                gotHdr = true;
                // Bytes past DataOffset are PCM that arrived with the header, and they must be
                // queued before later chunks to keep the order. If the header never parses, no
                // device is created and the method returns after the stream ends.
                var leftover = acc.GetRange(info.DataOffset, acc.Count - info.DataOffset).ToArray();
                await EnqueueAsync(leftover, ct).ConfigureAwait(false);
                acc.Clear();
                acc.TrimExcess();
                continue;
            }

            await EnqueueAsync(chunk, ct).ConfigureAwait(false);
        }

        TaskCompletionSource? tcs;
        lock (_gate)
        {
            if (_buffer is not null)
            {
                // With ReadFully off, the buffer stops padding with silence, so the device drains
                // what is left and then stops. It is started here as well for responses too short
                // to reach the pre-roll.
                _buffer.ReadFully = false;
                StartDeviceLocked();
            }
            tcs = _done;
        }

        if (tcs is not null)
        {
            // Cancellation completes the wait rather than faulting it, and the check below then
            // throws.
            using var reg = ct.Register(static s => ((TaskCompletionSource)s!).TrySetResult(), tcs);
            await tcs.Task.ConfigureAwait(false);
        }

        ct.ThrowIfCancellationRequested();
    }

    public void Stop()
    {
        lock (_gate)
        {
            // Exceptions from stopping the device are ignored so that cleanup always continues;
            // clearing _buffer makes a running EnqueueAsync return early.
            try { _output?.Stop(); } catch { }
            _output?.Dispose();
            _output = null;
            _buffer = null;
            _started = false;
            _done?.TrySetResult();
            _done = null;
        }
    }

    public void Dispose() => Stop();

    void Start(WavFormatInfo info)
    {
        // Header fields of zero or less fall back to defaults. For example, 22050 Hz mono 16-bit
        // gives 44100 bytes per second, a pre-roll of 11025 bytes, and a lead of 22050 bytes.
        var ch = info.Channels > 0 ? info.Channels : 1;
        var sr = info.SampleRate > 0 ? info.SampleRate : 22050;
        var bits = info.BitsPerSample > 0 ? info.BitsPerSample : 16;
        var bytesPerSec = sr * ch * bits / 8;
        var blockBytes = Math.Max(1, ch * bits / 8);

        lock (_gate)
        {
            _preRollBytes = bytesPerSec / 4; // ~0.25s before playback starts
            _started      = false;
            _done         = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Overflow is not discarded, so EnqueueAsync waits for free space instead of dropping
            // audio. ReadFully pads gaps with silence while chunks are late.
            _buffer       = new BufferedWaveProvider(new WaveFormat(sr, bits, ch))
            {
                BufferDuration           = TimeSpan.FromSeconds(30),
                DiscardOnBufferOverflow  = false,
                ReadFully               = true,
            };

            // ~0.5s of leading silence, aligned to whole sample frames.
            var lead = bytesPerSec / 2 - (bytesPerSec / 2 % blockBytes);
            if (lead > 0) _buffer.AddSamples(new byte[lead], 0, lead);

            // Capturing the local makes a late stop event from this device complete its own source
            // and not one made by a later Start.
            var tcs = _done;
            _output = new WaveOutEvent();
            _output.PlaybackStopped += (_, _) => tcs.TrySetResult();
            _output.Init(_buffer);
        }
    }

    void StartDeviceLocked()
    {
        // Calls after the first do nothing, so each caller may request a start without checking.
        if (_started || _output is null) return;
        _started = true;
        _output.Play();
    }

    async Task EnqueueAsync(byte[] pcm, CancellationToken ct)
    {
        var offset = 0;
        while (offset < pcm.Length)
        {
            ct.ThrowIfCancellationRequested();

            BufferedWaveProvider? b;
            lock (_gate) b = _buffer;
            if (b is null) return;

            var block = Math.Max(1, b.WaveFormat.BlockAlign);
            // The copy is limited to the free space and rounded down to whole frames; for example,
            // with 1001 bytes free and 4-byte frames, 1000 bytes are copied.
            var can   = Math.Min(b.BufferLength - b.BufferedBytes, pcm.Length - offset);
            can -= can % block;

            if (can > 0)
            {
                b.AddSamples(pcm, offset, can);
                offset += can;

                lock (_gate)
                {
                    if (_buffer is not null && _buffer.BufferedBytes >= _preRollBytes)
                        StartDeviceLocked();
                }
                continue;
            }

            // When the buffer is full, the device is started so that it drains the buffer, and the
            // loop then polls every 40 ms.
            lock (_gate)
            {
                if (_buffer is not null) StartDeviceLocked();
            }
            await Task.Delay(40, ct).ConfigureAwait(false);
        }
    }
}
