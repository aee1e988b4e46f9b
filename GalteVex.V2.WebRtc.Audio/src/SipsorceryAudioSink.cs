/*
 * Plays remote WebRTC audio by decoding SIPSorcery frames with the supplied encoder into 16-bit
 * samples and queuing the bytes on a backend chosen per platform. SetAudioSinkFormat must come
 * first: it closes any earlier output and opens a new one at the format's clock rate and channel
 * count. Until then GotAudioRtp drops packets, and decoded frames have no output to go to. One
 * lock guards the stored format and the output, so queuing never overlaps with opening or closing
 * a device. Failures to open, decode or close are logged and swallowed, not thrown.
 */
using GalteVex.V2.Audio;
using Microsoft.Extensions.Logging;
using NAudio.Wave;
using SIPSorceryMedia.Abstractions;

namespace GalteVex.V2.WebRtc.Audio;

/// <summary>
/// Receives remote audio from a SIPSorcery WebRTC session and plays it
/// through the default playback device.
///
/// SIPSorcery hands remote audio to the sink as encoded RTP frames
/// (<see cref="IAudioSink.GotEncodedMediaFrame"/>) alongside one chosen
/// <see cref="AudioFormat"/>; this decodes those frames with the session's
/// encoder and queues the PCM on the output device.
/// </summary>
public sealed class SipsorceryAudioSink : IDisposable
{
    private readonly IAudioEncoder _encoder;
    private readonly ILogger? _logger;

    private AudioFormat _format;
    /// <summary>
    /// Separates "no format yet" from a default AudioFormat value; GotAudioRtp reads it under
    /// _gate.
    /// </summary>
    private bool _hasFormat;

    private IAudioOutput? _output;
    private readonly object _gate = new();

    public SipsorceryAudioSink(IAudioEncoder encoder, ILogger? logger = null)
    {
        _encoder = encoder;
        _logger = logger;
    }

    /// <summary>Called by SIPSorcery once the decoders/format are settled.</summary>
    public void SetAudioSinkFormat(AudioFormat format)
    {
        lock (_gate)
        {
            // Closing first means a second format call replaces the old device instead of leaving
            // two open.
            CloseOutput();
            _format = format;
            _hasFormat = true;

            // Windows plays through NAudio; every other platform goes through
            // SDL2, which talks to PulseAudio / PipeWire / ALSA on Linux.
            try
            {
                _output = OperatingSystem.IsWindows()
                    ? new WindowsAudioOutput(format.ClockRate, format.ChannelCount)
                    : new SdlAudioOutput(format.ClockRate, format.ChannelCount);
            }
            catch (Exception ex)
            {
                // With no output, later frames are still decoded but their bytes are dropped, so
                // playback stays silent until the next format call succeeds.
                _output = null;
                _logger?.LogWarning(ex, "Could not open the WebRTC speaker output device.");
            }
        }
    }

    public void GotEncodedMediaFrame(EncodedAudioFrame frame)
    {
        // Uses the format carried by the frame rather than the stored one, so decoding works
        // before SetAudioSinkFormat, but sound plays only once an output exists.
        DecodeAndQueue(frame.EncodedAudio, frame.AudioFormat);
    }

    /// <summary>Fallback path; SIPSorcery normally uses GotEncodedMediaFrame.</summary>
    public void GotAudioRtp(
        System.Net.IPEndPoint remoteEndPoint,
        uint ssrc,
        uint sequenceNumber,
        uint timestamp,
        int payloadId,
        bool marker,
        byte[] payload)
    {
        AudioFormat format;
        lock (_gate)
        {
            if (!_hasFormat)
            {
                return;
            }

            format = _format;
        }

        DecodeAndQueue(payload, format);
    }

    public Task StartAudioSink() => Task.CompletedTask;

    public Task CloseAudioSink()
    {
        lock (_gate)
        {
            CloseOutput();
        }

        return Task.CompletedTask;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            CloseOutput();
        }
    }

    private void DecodeAndQueue(byte[] encoded, AudioFormat format)
    {
        try
        {
            var samples = _encoder.DecodeAudio(encoded, format);
            // Two bytes per sample, so 960 samples become a 1920-byte buffer, copied as raw memory
            // into the 16-bit PCM layout both backends take.
            var pcm = new byte[samples.Length * sizeof(short)];
            Buffer.BlockCopy(samples, 0, pcm, 0, pcm.Length);

            // Decoding runs outside the lock; only the hand-off to the output is serialized with
            // format changes and closing.
            lock (_gate)
            {
                _output?.Queue(pcm);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Could not decode or play a WebRTC audio frame.");
        }
    }

    private void CloseOutput()
    {
        try
        {
            _output?.Dispose();
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Could not close the WebRTC speaker output device.");
        }

        // Cleared even when Dispose threw, so a failed device is not queued to again.
        _output = null;
    }

    /// <summary>Backend-specific 16-bit signed PCM playback.</summary>
    private interface IAudioOutput : IDisposable
    {
        void Queue(byte[] pcm);
    }

    /// <summary>NAudio wave-out playback on Windows.</summary>
    private sealed class WindowsAudioOutput : IAudioOutput
    {
        private readonly BufferedWaveProvider _buffer;
        private readonly WaveOutEvent _device;

        internal WindowsAudioOutput(int sampleRate, int channelCount)
        {
            // The channel count is raised to at least 1. The 2-second buffer discards incoming
            // samples on overflow instead of growing, and ReadFully fills with silence when it
            // runs dry so playback keeps going.
            _buffer = new BufferedWaveProvider(new WaveFormat(sampleRate, 16, Math.Max(1, channelCount)))
            {
                BufferDuration = TimeSpan.FromSeconds(2),
                DiscardOnBufferOverflow = true,
                ReadFully = true,
            };

            _device = new WaveOutEvent();
            _device.Init(_buffer);
            _device.Play();
        }

        public void Queue(byte[] pcm) => _buffer.AddSamples(pcm, 0, pcm.Length);

        public void Dispose()
        {
            _device.Stop();
            _device.Dispose();
        }
    }

    /// <summary>SDL2 audio queue (PulseAudio / PipeWire / ALSA on Linux).</summary>
    private sealed class SdlAudioOutput : IAudioOutput
    {
        private uint _device;

        internal SdlAudioOutput(int sampleRate, int channelCount)
        {
            if (!SdlNative.TryLoad() || SdlNative.SDL_InitSubSystem(SdlNative.SDL_INIT_AUDIO) != 0)
            {
                throw new InvalidOperationException("SDL2 audio is unavailable.");
            }

            // The channel count is clamped into a byte's 1 to 255 range, and 1024 is the requested
            // buffer size in sample frames.
            var desired = new SdlNative.SDL_AudioSpec
            {
                freq = sampleRate,
                format = SdlNative.AUDIO_S16LSB,
                channels = (byte)Math.Clamp(channelCount, 1, 255),
                samples = 1024,
            };

            _device = SdlNative.SDL_OpenAudioDevice(null, 0, ref desired, out _, 0);
            if (_device == 0)
            {
                throw new InvalidOperationException("SDL2 could not open the speaker output device.");
            }

            // SDL devices open paused, so unpausing right away lets queued PCM play as soon as it
            // arrives.
            SdlNative.SDL_PauseAudioDevice(_device, 0);
        }

        public void Queue(byte[] pcm)
        {
            // After Dispose the id is 0, so late frames are ignored instead of being sent to a
            // closed device.
            if (_device != 0)
            {
                SdlNative.SDL_QueueAudio(_device, pcm, (uint)pcm.Length);
            }
        }

        public void Dispose()
        {
            if (_device == 0)
            {
                return;
            }

            // Pending audio is dropped before closing, and resetting the id to 0 makes a second
            // Dispose a no-op.
            SdlNative.SDL_ClearQueuedAudio(_device);
            SdlNative.SDL_CloseAudioDevice(_device);
            _device = 0;
        }
    }
}
