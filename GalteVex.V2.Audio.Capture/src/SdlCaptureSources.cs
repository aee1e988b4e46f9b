using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace GalteVex.V2.Audio.Capture;

/// <summary>
/// Capture-only audio source backed by native SDL2.
/// Works wherever SDL2 is installed: microphone/default-device input, and
/// system-output (loopback) input when a monitor/virtual device is selected.
/// </summary>
internal sealed class SdlAudioCaptureSource : IAudioCaptureSource
{
    private const int SampleRate = 16000;
    private readonly string? _deviceName;
    private uint _device;
    private PcmStream? _stream;
    private CancellationTokenSource? _cts;
    private Thread? _pump;

    public SdlAudioCaptureSource(string? deviceName, AudioInputKind kind)
    {
        _deviceName = deviceName;
        Kind = kind;
    }

    public AudioInputKind Kind { get; }

    public Stream Start(CancellationToken ct = default)
    {
        // Init happens on every start; each successful init call needs a matching quit, and
        // StopAsync only closes the device.
        if (SdlNative.SDL_InitSubSystem(SdlNative.SDL_INIT_AUDIO) != 0)
        {
            throw new InvalidOperationException("SDL audio init failed: " + SdlNative.LastError());
        }

        // Normalize to mono Int16 16 kHz regardless of the device's native format.
        var desired = new SdlNative.SDL_AudioSpec
        {
            freq = SampleRate, format = SdlNative.AUDIO_S16LSB, channels = 1, samples = 2048
        };
        // The device is opened for capture with no changes allowed, so SDL converts to the
        // requested mono 16 kHz PCM16 and the obtained spec can be ignored.
        _device = SdlNative.SDL_OpenAudioDevice(_deviceName, SdlNative.SDL_TRUE, ref desired, out _, 0);
        if (_device == 0)
        {
            throw new InvalidOperationException("SDL could not open capture device '" + (_deviceName ?? "default") + "': " + SdlNative.LastError());
        }

        var stream = new PcmStream();
        _stream = stream;
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // Capture is unpaused before the pump starts, so audio queues from the first moment.
        SdlNative.SDL_PauseAudioDevice(_device, 0);
        // The pump reads the device handle captured here, so clearing the field in StopAsync does
        // not reach a running pump.
        _pump = new Thread(() => Pump(_device, stream, _cts.Token)) { IsBackground = true, Name = "galtevex-sdl-capture" };
        _pump.Start();

        return stream;
    }

    private static void Pump(uint device, PcmStream stream, CancellationToken ct)
    {
        var buffer = new byte[16384];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // SDL queues captured audio; polling with a 10 ms sleep avoids a busy loop while
                // nothing is queued.
                var queued = SdlNative.SDL_GetQueuedAudioSize(device);
                if (queued == 0)
                {
                    Thread.Sleep(10);
                    continue;
                }

                // At most one buffer of 16384 bytes is taken per pass; the remainder is read on
                // the next iteration.
                var toRead = (uint)Math.Min(buffer.Length, (int)queued);
                var got = SdlNative.SDL_DequeueAudio(device, buffer, toRead);
                if (got > 0)
                {
                    stream.Push(buffer, 0, (int)got);
                }
            }
        }
        catch
        {
            // device unplugged / closed during teardown
        }
        finally
        {
            // The stream is always completed, even when the loop ends on an exception, so readers
            // never wait forever.
            stream.CompleteWriting();
        }
    }

    public Task StopAsync()
    {
        _cts?.Cancel();
        // The wait is capped at 500 ms; if the pump has not exited by then, the device is still
        // closed under it.
        try { _pump?.Join(500); } catch { /* ignore */ }

        if (_device != 0)
        {
            try { SdlNative.SDL_PauseAudioDevice(_device, 1); } catch { /* ignore */ }
            try { SdlNative.SDL_CloseAudioDevice(_device); } catch { /* ignore */ }
            _device = 0;
        }

        _stream?.CompleteWriting();
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        _cts?.Dispose();
        _cts = null;
    }
}

/// <summary>Default SDL-capture factory. Cross-platform on Linux/macOS; loopback needs a monitor/virtual device.</summary>
public sealed class SdlCaptureSourceFactory : IAudioCaptureSourceFactory
{
    public static IAudioCaptureSourceFactory Create(IServiceProvider provider)
    {
        return new SdlCaptureSourceFactory();
    }

    public bool IsAvailable(AudioInputKind kind)
    {
        // On Windows the NAudio backend (WASAPI loopback / WaveIn) is the better choice, so this backend
        // doesn't claim it there. The cross-platform win is Linux/macOS, where a system SDL2 install is needed.
        if (OperatingSystem.IsWindows())
        {
            return false;
        }

        return kind switch
        {
            AudioInputKind.Microphone => SdlNative.TryLoad(),
            // Loopback works only if a monitor/virtual device is present to tap.
            AudioInputKind.Loopback => SdlNative.TryLoad() && SdlDevices.FindLoopbackDevice() is not null,
            _ => false
        };
    }

    public IAudioCaptureSource Create(AudioInputKind kind)
    {
        return Create(kind, null);
    }

    public IReadOnlyList<AudioCaptureDevice> GetDevices(AudioInputKind kind)
    {
        if (!IsAvailable(kind))
        {
            return Array.Empty<AudioCaptureDevice>();
        }

        var names = SdlDevices.CaptureDeviceNames();
        return kind switch
        {
            AudioInputKind.Microphone => names.Where(n => !SdlDevices.IsLoopbackName(n)).Select(n => new AudioCaptureDevice(n, n, kind)).ToList(),
            AudioInputKind.Loopback => names.Where(SdlDevices.IsLoopbackName).Select(n => new AudioCaptureDevice(n, n, kind)).ToList(),
            _ => Array.Empty<AudioCaptureDevice>()
        };
    }

    public IAudioCaptureSource Create(AudioInputKind kind, string? deviceId)
    {
        if (!IsAvailable(kind))
        {
            throw new PlatformNotSupportedException($"SDL2 capture isn't available for '{kind}' on this platform (need a system SDL2; loopback needs a monitor/virtual device).");
        }

        return kind switch
        {
            AudioInputKind.Microphone => new SdlAudioCaptureSource(deviceId, AudioInputKind.Microphone),
            AudioInputKind.Loopback => new SdlAudioCaptureSource(deviceId ?? SdlDevices.FindLoopbackDevice(), AudioInputKind.Loopback),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Not an SDL-served capture kind.")
        };
    }
}

/// <summary>
/// SDL2 capture-device enumeration. SDL exposes microphones and "monitor" devices as separate capture
/// devices on Linux, which lets us offer system-output (loopback) capture without a per-OS loopback API.
/// </summary>
internal static class SdlDevices
{
    public static bool IsLoopbackName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        // Case-insensitive substring match, so any name containing a hint, such as "monitor",
        // counts as loopback.
        var n = name.ToLowerInvariant();
        foreach (var hint in LoopbackHints)
        {
            if (n.Contains(hint))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>First loopback/"monitor" capture device name, or null if none is present (e.g. plain Windows mics).</summary>
    public static string? FindLoopbackDevice()
    {
        return CaptureDeviceNames().FirstOrDefault(IsLoopbackName);
    }

    public static IReadOnlyList<string> CaptureDeviceNames()
    {
        if (!SdlNative.TryLoad())
        {
            return Array.Empty<string>();
        }

        if (SdlNative.SDL_InitSubSystem(SdlNative.SDL_INIT_AUDIO) != 0)
        {
            return Array.Empty<string>();
        }

        var count = SdlNative.SDL_GetNumAudioDevices(SdlNative.SDL_TRUE);
        if (count <= 0)
        {
            return Array.Empty<string>();
        }

        var names = new List<string>(count);
        for (var i = 0; i < count; i++)
        {
            // Indexes follow SDL's current device list, so a device added or removed mid-loop can
            // shift names; null pointers and empty names are skipped.
            var ptr = SdlNative.SDL_GetAudioDeviceName(i, SdlNative.SDL_TRUE);
            if (ptr != nint.Zero)
            {
                var name = Marshal.PtrToStringUTF8(ptr);
                if (!string.IsNullOrEmpty(name))
                {
                    names.Add(name);
                }
            }
        }

        return names;
    }

    private static readonly string[] LoopbackHints = ["monitor", "blackhole", "soundflower", "loopback", "aggregate"];
}
