/*
 * Streams an in-memory WAV to an audio sink with pause, stop, seek and a position that advances in
 * real time. Load parses the format and resets state. Play and Seek start a feed: a fresh header
 * sized to the bytes still to play, then chunks of about 0.1 s copied from the array. Each feed
 * owns the CancellationTokenSource held in _feedCts, and the position timer and feed completion
 * compare against it under _gate, so a replaced feed changes nothing. Position comes from a
 * stopwatch started at the feed's first byte, and events are raised outside the lock.
 */
using System.Diagnostics;
using GalteVex.V2.Audio.Capture;
using System.Runtime.CompilerServices;

namespace GalteVex.V2.VoiceGeneration.Core;

/// <summary>
/// Plays a loaded WAV through any <see cref="IAudioPlaybackSink"/>.
/// Playback is always streamed: the source is wrapped in a WAV header
/// that declares the remaining data length to the renderer. The bytes
/// are then fed out in small chunks. That gives full media-player
/// controls: Play / Pause / Stop, a live position across the whole clip,
/// and seek while playing (restart the feed at the new offset). The
/// source is an in-memory byte array, so nothing is pre-rendered.
/// </summary>
public sealed class StreamingClipPlayer : IAudioClipPlayer
{
    readonly IAudioPlaybackSink _sink;
    readonly object _gate = new();

    byte[] _wav = Array.Empty<byte>();
    /// <summary>
    /// Defaults describe 16 kHz mono 16-bit data after a 44-byte header (16000 × 2 = 32000 bytes
    /// per second), used until Load reads a valid format.
    /// </summary>
    int _sampleRate = 16000, _channels = 1, _bits = 16, _dataOffset = 44, _dataLength, _byteRate = 32000, _blockAlign = 2;

    /// <summary>
    /// Offset into the sample data, not the whole file; read through Interlocked so the Position
    /// getter needs no lock.
    /// </summary>
    long _positionBytes;
    bool _isPlaying;
    CancellationTokenSource? _feedCts;
    Stopwatch? _clock;
    long _clockStartByte;
    System.Threading.Timer? _posTimer;

    public StreamingClipPlayer(IAudioPlaybackSink sink) => _sink = sink;

    public event EventHandler? PositionChanged;
    public event EventHandler? IsPlayingChanged;

    /// <summary>
    /// For example, 64000 data bytes at 32000 bytes per second gives 2 s.
    /// </summary>
    public TimeSpan Duration => _byteRate > 0 ? TimeSpan.FromSeconds((double)_dataLength / _byteRate) : TimeSpan.Zero;

    public TimeSpan Position
    {
        get
        {
            return _byteRate > 0
                ? TimeSpan.FromSeconds((double)Interlocked.Read(ref _positionBytes) / _byteRate)
                : TimeSpan.Zero;
        }
    }

    public bool IsPlaying { get { lock (_gate) return _isPlaying; } }

    public void Load(byte[] wav)
    {
        // Cancels any running feed and zeroes the position before the array and format fields are
        // replaced.
        StopInternal(resetPosition: true);
        lock (_gate)
        {
            _wav = wav ?? Array.Empty<byte>();
            // On a failed parse, the defaults are restored with zero data length, so Play does
            // nothing.
            if (!WavAudio.TryReadFormat(_wav, out _sampleRate, out _channels, out _bits, out _dataOffset, out _dataLength))
            { _sampleRate = 16000; _channels = 1; _bits = 16; _dataOffset = 44; _dataLength = 0; }
            // Stereo 16-bit gives 4 and 44100 Hz then 176400 bytes per second; the floor of 1
            // keeps the later modulo and division valid.
            _blockAlign = Math.Max(1, _channels * _bits / 8);
            _byteRate = Math.Max(1, _sampleRate * _blockAlign);
            Interlocked.Exchange(ref _positionBytes, 0);
        }
        RaiseIsPlaying();
        PositionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Play()
    {
        lock (_gate)
        {
            if (_isPlaying || _wav.Length == 0 || _dataLength <= 0) return;
            // A clip that was played to its end starts again from the beginning.
            if (Interlocked.Read(ref _positionBytes) >= _dataLength) Interlocked.Exchange(ref _positionBytes, 0);
            StartFeedLocked();
        }
        RaiseIsPlaying();
    }

    public void Pause()
    {
        StopInternal(resetPosition: false);   // keeps the current position for resume
        RaiseIsPlaying();
    }

    public void Stop()
    {
        StopInternal(resetPosition: true);
        RaiseIsPlaying();
        PositionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Seek(TimeSpan position)
    {
        lock (_gate)
        {
            // For example, 1.5 s at 32000 bytes per second gives 48000; rounding down to a whole
            // block keeps the feed from starting mid-sample.
            long target = (long)(Math.Clamp(position.TotalSeconds, 0, Duration.TotalSeconds) * _byteRate);
            target -= target % _blockAlign;
            target = Math.Clamp(target, 0, _dataLength);
            Interlocked.Exchange(ref _positionBytes, target);
            // Seeking while playing stops the sink and restarts the feed at the new offset.
            if (_isPlaying) { CancelFeedLocked(); StartFeedLocked(); }
        }
        PositionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose() => StopInternal(resetPosition: false);

    // ---- internals -------------------------------------------------------

    void StopInternal(bool resetPosition)
    {
        lock (_gate)
        {
            CancelFeedLocked();
            _isPlaying = false;
            if (resetPosition) Interlocked.Exchange(ref _positionBytes, 0);
        }
    }

    void CancelFeedLocked()
    {
        // The cancelled token makes the old feed's enumerator throw, and its completion path no
        // longer matches _feedCts.
        try { _feedCts?.Cancel(); } catch { }
        _feedCts = null;
        try { _posTimer?.Dispose(); } catch { }
        _posTimer = null;
        _clock = null;
        try { _sink.Stop(); } catch { }
    }

    void StartFeedLocked()
    {
        var cts = new CancellationTokenSource();
        _feedCts = cts;
        _isPlaying = true;
        long startByte = Interlocked.Read(ref _positionBytes);
        _clockStartByte = startByte;
        _clock = Stopwatch.StartNew();
        // Ticks every 50 ms; the captured cts lets TickPosition ignore ticks from a replaced feed.
        _posTimer = new System.Threading.Timer(_ => TickPosition(cts), null, 50, 50);
        // Not awaited; FeedAsync handles its own completion and exceptions.
        _ = FeedAsync(startByte, cts);
    }

    void TickPosition(CancellationTokenSource cts)
    {
        lock (_gate)
        {
            if (!ReferenceEquals(_feedCts, cts) || _clock is null) return;
            // For example, starting at byte 32000 with 0.5 s elapsed at 32000 bytes per second
            // gives 48000, clamped so clock drift never passes the end.
            long pos = _clockStartByte + (long)(_clock.Elapsed.TotalSeconds * _byteRate);
            pos -= pos % _blockAlign;
            Interlocked.Exchange(ref _positionBytes, Math.Clamp(pos, 0, _dataLength));
        }
        PositionChanged?.Invoke(this, EventArgs.Empty);
    }

    async Task FeedAsync(long startByte, CancellationTokenSource cts)
    {
        var ct = cts.Token;
        try
        {
            // Normal completion means all remaining data was handed to the sink.
            await _sink.PlayAsync(StreamFrom(startByte, ct), ct).ConfigureAwait(false);
            if (!ct.IsCancellationRequested)
            {
                lock (_gate)
                {
                    if (ReferenceEquals(_feedCts, cts))
                    {
                        _feedCts = null;
                        _isPlaying = false;
                        try { _posTimer?.Dispose(); } catch { }
                        _posTimer = null;
                        _clock = null;
                        // Snapping to the end makes the next Play restart from zero.
                        Interlocked.Exchange(ref _positionBytes, _dataLength);
                    }
                    else return;
                }
                PositionChanged?.Invoke(this, EventArgs.Empty);
                RaiseIsPlaying();
            }
        }
        catch (OperationCanceledException) { }
        catch
        {
            // Any other failure marks playback stopped and leaves the position where the last tick
            // put it.
            lock (_gate) { if (ReferenceEquals(_feedCts, cts)) { _feedCts = null; _isPlaying = false; } else return; }
            RaiseIsPlaying();
        }
    }

    /// <summary>
    /// WAV header (declaring the data length from <paramref name="startByte"/>
    /// to the end) followed by the data fed out in small chunks of about
    /// 0.1 s, yielding between chunks.
    /// </summary>
    async IAsyncEnumerable<byte[]> StreamFrom(long startByte, [EnumeratorCancellation] CancellationToken ct)
    {
        // Bytes from startByte to the end of the data; the header declares only this part.
        int remaining = (int)Math.Max(0, _dataLength - startByte);
        yield return WavAudio.Header(_sampleRate, _channels, (short)_bits, remaining);

        // At 32000 bytes per second this gives 3200 bytes, a multiple of the block size and at
        // least one block.
        int chunk = Math.Max(_blockAlign, (_byteRate / 10) / _blockAlign * _blockAlign); // ~0.1 s
        long pos = 0;
        while (pos < remaining)
        {
            ct.ThrowIfCancellationRequested();
            int n = (int)Math.Min(chunk, remaining - pos);
            var buf = new byte[n];
            Array.Copy(_wav, _dataOffset + startByte + pos, buf, 0, n);
            yield return buf;
            pos += n;
            // Yields between chunks so a slow sink doesn't keep the enumerator running
            // synchronously.
            await Task.Yield();
        }
    }

    void RaiseIsPlaying() => IsPlayingChanged?.Invoke(this, EventArgs.Empty);
}
