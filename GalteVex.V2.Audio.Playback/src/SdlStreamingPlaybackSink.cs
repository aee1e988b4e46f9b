/*
 * Plays a stream of WAV byte chunks through an SDL audio device, or hands the stream to an
 * OS-default sink when SDL cannot be loaded or a device cannot be opened. PlayAsync collects
 * chunks until the header parses. It then opens a 16-bit device matching the header's rate and
 * channel count and queues each later chunk as PCM. QueueAsync waits while too much audio is
 * already queued, so the incoming stream is pulled only as fast as it plays. Stop and
 * TryOpenDevice share the device id under `_gate`, and each open bumps `_opens` so that a queue
 * loop left over from an earlier playback sees a mismatch and exits.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using GalteVex.V2.VoiceGeneration.Core;

namespace GalteVex.V2.Audio.Playback;

public sealed class SdlStreamingPlaybackSink : IAudioPlaybackSink, IDisposable
{
    private readonly OsDefaultAudioPlaybackSink _fallback = new();
    private readonly object _gate = new();
    /// <summary>
    /// Zero means no SDL device is currently open.
    /// </summary>
    private uint _device;
    // Counts device opens: SDL hands a closed device's id to the next one opened.
    private int _opens;
    private bool _audioInited;

    public async Task PlayAsync(IAsyncEnumerable<byte[]> wavStream, CancellationToken ct = default)
    {
        // Closes any device from a previous playback first, so a new call never queues onto an old
        // device.
        Stop();

        if (!SdlNative.TryLoad())
        {
            await _fallback.PlayAsync(wavStream, ct).ConfigureAwait(false);
            return;
        }

        var buffered = new List<byte>(64);
        WavFormatInfo info = default;
        bool haveInfo = false;
        int bytesPerSecond = 0;
        int opened = 0;

        await using var chunks = wavStream.GetAsyncEnumerator(ct);
        while (await chunks.MoveNextAsync().ConfigureAwait(false))
        {
            var chunk = chunks.Current;
            if (chunk == null || chunk.Length == 0)
                continue;

            if (!haveInfo)
            {
                buffered.AddRange(chunk);
                // The header may span several chunks, so parsing is retried on everything
                // accumulated so far until it succeeds.
                if (WavStreamParser.TryParseHeader(buffered.ToArray(), out info))
                {
                    if (!TryOpenDevice(info, out bytesPerSecond, out opened))
                    {
                        // The fallback gets the bytes read so far (the header with them), then the
                        // rest of the same stream.
                        await _fallback.PlayAsync(Rest(buffered.ToArray(), chunks), ct).ConfigureAwait(false);
                        return;
                    }
                    haveInfo = true;
                    // Bytes after the header in the accumulated buffer are the first PCM. For
                    // example, a 44-byte header arriving with 100 more bytes in one chunk yields
                    // 100 PCM bytes.
                    var firstPcm = buffered.GetRange(info.DataOffset, buffered.Count - info.DataOffset).ToArray();
                    await QueueAsync(opened, firstPcm, bytesPerSecond, ct).ConfigureAwait(false);
                    buffered.Clear();
                    buffered.TrimExcess();
                }
                continue;
            }

            await QueueAsync(opened, chunk, bytesPerSecond, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reuses the caller's enumerator, which PlayAsync's `await using` disposes after the fallback
    /// finishes.
    /// </summary>
    private static async IAsyncEnumerable<byte[]> Rest(byte[] head, IAsyncEnumerator<byte[]> chunks)
    {
        yield return head;
        while (await chunks.MoveNextAsync().ConfigureAwait(false))
            yield return chunks.Current;
    }

    public void Stop()
    {
        lock (_gate)
        {
            if (_device != 0)
            {
                try { SdlNative.SDL_ClearQueuedAudio(_device); } catch { }
                try { SdlNative.SDL_CloseAudioDevice(_device); } catch { }
                _device = 0;
            }
        }
        // The fallback is stopped as well, since it may be the sink currently playing.
        _fallback.Stop();
    }

    public void Dispose() => Stop();

    private bool TryOpenDevice(WavFormatInfo info, out int bytesPerSecond, out int opened)
    {
        // SDL_AUDIO_S16 = 0x8010 (bit 15 SIGNED | 16 bits/sample), little-endian native.
        byte channels = (byte)(info.Channels > 0 ? info.Channels : 1);
        int freq = info.SampleRate > 0 ? info.SampleRate : 22050;
        // Two bytes per sample for S16. For example, the defaults of 22050 Hz and 1 channel give
        // 44100 bytes per second.
        bytesPerSecond = freq * channels * 2;
        opened = 0;

        var desired = new SdlNative.SDL_AudioSpec
        {
            freq = freq,
            format = SdlNative.AUDIO_S16LSB,
            channels = channels,
            samples = 2048,
        };
        lock (_gate)
        {
            try
            {
                if (!_audioInited)
                {
                    if (SdlNative.SDL_InitSubSystem(SdlNative.SDL_INIT_AUDIO) != 0)
                        return false;
                    _audioInited = true;
                }
                uint dev = SdlNative.SDL_OpenAudioDevice(null, 0, ref desired, out _, 0);
                if (dev == 0)
                    return false;
                _device = dev;
                // The returned token lets QueueAsync tell whether the device it was given is still
                // the current one.
                opened = ++_opens;
                // A pause value of 0 unpauses the device, so queued audio starts playing at once.
                SdlNative.SDL_PauseAudioDevice(dev, 0);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    private async Task QueueAsync(int opened, byte[] pcm, int bytesPerSecond, CancellationToken ct)
    {
        // Limit queued audio to ~2 s so generation backpressure still works.
        uint cap = (uint)Math.Max(bytesPerSecond * 2, 65536);

        while (true)
        {
            ct.ThrowIfCancellationRequested();
            uint dev;
            lock (_gate)
            {
                dev = _opens == opened ? _device : 0;
            }
            // A Stop from another thread zeroes the device, and a later PlayAsync opens another; the
            // pending chunk is then dropped without error.
            if (dev == 0)
                return;

            // At 44100 bytes per second the cap is 88200 bytes. Any rate below 32768 bytes per
            // second uses the 65536-byte floor instead.
            if (SdlNative.SDL_GetQueuedAudioSize(dev) <= cap)
            {
                SdlNative.SDL_QueueAudio(dev, pcm, (uint)pcm.Length);
                return;
            }
            // Polls every 40 ms while the queue is full. Cancellation ends the wait by throwing.
            await Task.Delay(40, ct).ConfigureAwait(false);
        }
    }
}
