/*
 * Provides the Windows capture path. The factory reports microphone and loopback support only on
 * Windows, enumerates devices, and maps a string device id to a WaveIn device number or a WASAPI
 * render endpoint before building a source. Each source's Start opens the device, wires its data
 * events into the PcmStream it returns, and ends that stream when recording stops, when the token
 * is cancelled, or on StopAsync. Microphone audio is requested directly as 16 kHz mono 16-bit,
 * while loopback arrives in the endpoint's mix format and is converted buffer by buffer.
 */
using System.Runtime.Versioning;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace GalteVex.V2.Audio.Capture;

/// <summary>Captures from a microphone through the Windows Multimedia wave API.</summary>
[SupportedOSPlatform("windows")]
internal sealed class MicrophoneCaptureSource : IAudioCaptureSource
{
    private readonly int _deviceNumber;
    private WaveInEvent? _waveIn;
    private PcmStream? _stream;

    /// <summary>
    /// -1 is passed through to WaveInEvent.DeviceNumber when no device was chosen.
    /// </summary>
    public MicrophoneCaptureSource(int deviceNumber = -1)
    {
        _deviceNumber = deviceNumber;
    }

    public AudioInputKind Kind => AudioInputKind.Microphone;

    public Stream Start(CancellationToken ct = default)
    {
        var stream = new PcmStream();
        var waveIn = new WaveInEvent
        {
            DeviceNumber = _deviceNumber,
            WaveFormat = new WaveFormat(AudioConverter.TargetSampleRate, 16, 1),
            BufferMilliseconds = 100
        };
        // Only BytesRecorded bytes of the event buffer hold data, so the count comes from the
        // event rather than the buffer length.
        waveIn.DataAvailable += (_, e) => stream.Push(e.Buffer, 0, e.BytesRecorded);
        // Ending the stream here lets readers see the end of data whether the stop came from
        // StopAsync, the token or the device.
        waveIn.RecordingStopped += (_, _) => stream.CompleteWriting();
        waveIn.StartRecording();

        _waveIn = waveIn;
        _stream = stream;

        if (ct.CanBeCanceled)
        {
            // Cancellation only stops recording; the stream is then completed through the
            // RecordingStopped handler.
            ct.Register(() =>
            {
                try { waveIn.StopRecording(); } catch { /* already stopped */ }
            });
        }

        return stream;
    }

    public Task StopAsync()
    {
        // CompleteWriting is also called directly, so the stream ends even if StopRecording
        // throws.
        try { _waveIn?.StopRecording(); } catch { /* already stopped */ }
        _stream?.CompleteWriting();
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        // DisposeAsync stops first, so the stream is completed before the capture object is
        // released.
        _waveIn?.Dispose();
        _waveIn = null;
    }
}

/// <summary>Captures system-output ("loopback") audio via WASAPI, converted to mono 16 kHz PCM16.</summary>
[SupportedOSPlatform("windows")]
internal sealed class LoopbackCaptureSource : IAudioCaptureSource
{
    private readonly MMDevice? _device;
    private WasapiLoopbackCapture? _capture;
    private PcmStream? _stream;

    public LoopbackCaptureSource(MMDevice? device = null)
    {
        _device = device;
    }

    public AudioInputKind Kind => AudioInputKind.Loopback;

    public Stream Start(CancellationToken ct = default)
    {
        var stream = new PcmStream();
        var capture = _device is not null ? new WasapiLoopbackCapture(_device) : new WasapiLoopbackCapture();
        // Loopback delivers the render endpoint's own mix format, which is read once here and
        // reused for every buffer.
        var format = capture.WaveFormat;
        capture.DataAvailable += (_, e) =>
        {
            // Empty buffers are skipped so nothing of zero length reaches the converter or the
            // stream.
            if (e.BytesRecorded <= 0)
            {
                return;
            }

            var pcm = AudioConverter.ToMono16kPcm16(e.Buffer, e.BytesRecorded, format);
            stream.Push(pcm, 0, pcm.Length);
        };
        capture.RecordingStopped += (_, _) => stream.CompleteWriting();
        capture.StartRecording();

        _capture = capture;
        _stream = stream;

        if (ct.CanBeCanceled)
        {
            ct.Register(() =>
            {
                try { capture.StopRecording(); } catch { /* already stopped */ }
            });
        }

        return stream;
    }

    public Task StopAsync()
    {
        try { _capture?.StopRecording(); } catch { /* already stopped */ }
        _stream?.CompleteWriting();
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        _capture?.Dispose();
        _capture = null;
        // The endpoint handed in by the factory is released together with this source.
        try { _device?.Dispose(); } catch { /* ignore */ }
    }
}

/// <summary>Default <see cref="IAudioCaptureSourceFactory"/> backed by NAudio (Windows).</summary>
public sealed class NAudioCaptureSourceFactory : IAudioCaptureSourceFactory
{
    public bool IsAvailable(AudioInputKind kind)
    {
        // File counts as available on every OS; only Microphone and Loopback depend on Windows.
        return kind switch
        {
            AudioInputKind.Microphone => OperatingSystem.IsWindows(),
            AudioInputKind.Loopback => OperatingSystem.IsWindows(),
            AudioInputKind.File => true,
            _ => false
        };
    }

    public IAudioCaptureSource Create(AudioInputKind kind)
    {
        return Create(kind, null);
    }

    public IReadOnlyList<AudioCaptureDevice> GetDevices(AudioInputKind kind)
    {
        if (!OperatingSystem.IsWindows())
        {
            return Array.Empty<AudioCaptureDevice>();
        }

        return kind switch
        {
            AudioInputKind.Microphone => EnumerateMicrophones(),
            AudioInputKind.Loopback => EnumerateRenderEndpoints(),
            _ => Array.Empty<AudioCaptureDevice>()
        };
    }

    public IAudioCaptureSource Create(AudioInputKind kind, string? deviceId)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Live audio capture currently requires Windows. Use file input on this platform.");
        }

        return kind switch
        {
            AudioInputKind.Microphone => new MicrophoneCaptureSource(ParseDeviceNumber(deviceId)),
            AudioInputKind.Loopback => new LoopbackCaptureSource(ResolveRenderDevice(deviceId)),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Not a live capture kind.")
        };
    }

    // Microphone device ids are WaveIn device numbers.
    private static int ParseDeviceNumber(string? id)
    {
        // A null, empty or non-numeric id becomes -1, so "2" selects device 2 and "abc" falls back
        // to -1.
        return int.TryParse(id, out var n) ? n : -1;
    }

    [SupportedOSPlatform("windows")]
    private static IReadOnlyList<AudioCaptureDevice> EnumerateMicrophones()
    {
        var list = new List<AudioCaptureDevice>();
        // Ids are device indexes written as strings, matching what ParseDeviceNumber reads back.
        for (var i = 0; i < WaveInEvent.DeviceCount; i++)
        {
            try
            {
                var caps = WaveInEvent.GetCapabilities(i);
                list.Add(new AudioCaptureDevice(i.ToString(), caps.ProductName, AudioInputKind.Microphone));
            }
            catch
            {
                // ignore an unreadable device
            }
        }

        return list;
    }

    // Loopback taps a render endpoint, so offer the active output devices.
    [SupportedOSPlatform("windows")]
    private static IReadOnlyList<AudioCaptureDevice> EnumerateRenderEndpoints()
    {
        var list = new List<AudioCaptureDevice>();
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            // Only active render devices are listed, and each ID becomes the device id that
            // ResolveRenderDevice looks up later.
            foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            {
                try
                {
                    list.Add(new AudioCaptureDevice(device.ID, "Loopback: " + device.FriendlyName, AudioInputKind.Loopback));
                }
                finally
                {
                    // Each enumerated device is disposed once its id and name have been copied.
                    device.Dispose();
                }
            }
        }
        catch
        {
            // ignore
        }

        return list;
    }

    [SupportedOSPlatform("windows")]
    private static MMDevice? ResolveRenderDevice(string? id)
    {
        // A missing or empty id, or a lookup that throws, yields null, and the loopback source
        // then opens the default render device.
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }

        try
        {
            using var enumerator = new MMDeviceEnumerator();
            // The enumerator is disposed on return while the returned device stays open, because
            // the loopback source disposes it later.
            return enumerator.GetDevice(id);
        }
        catch
        {
            return null;
        }
    }
}
