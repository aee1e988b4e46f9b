namespace GalteVex.V2.Audio.Capture;

/// <summary>
/// A read-only stream fed by a capture callback: <see cref="Push"/> appends PCM, a read waits
/// until there is some, and after <see cref="CompleteWriting"/> reads drain what is left and then
/// return 0.
/// </summary>
public sealed class PcmStream : Stream
{
    private readonly Queue<byte[]> _chunks = new();
    private int _headOffset;
    private bool _completed;

    public void Push(byte[] buffer, int offset, int count)
    {
        if (count <= 0) return;
        var copy = buffer.AsSpan(offset, count).ToArray();
        lock (_chunks)
        {
            // A callback that fires after the capture stopped adds nothing.
            if (_completed) return;
            _chunks.Enqueue(copy);
            Monitor.PulseAll(_chunks);
        }
    }

    public void CompleteWriting()
    {
        lock (_chunks)
        {
            _completed = true;
            Monitor.PulseAll(_chunks);
        }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        if (count == 0) return 0;
        lock (_chunks)
        {
            while (_chunks.Count == 0 && !_completed) Monitor.Wait(_chunks);
            int read = 0;
            while (read < count && _chunks.TryPeek(out var head))
            {
                int n = Math.Min(count - read, head.Length - _headOffset);
                Array.Copy(head, _headOffset, buffer, offset + read, n);
                read += n;
                _headOffset += n;
                if (_headOffset == head.Length)
                {
                    _chunks.Dequeue();
                    _headOffset = 0;
                }
            }
            return read;
        }
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        // Wakes a reader still waiting, so disposing never leaves it blocked.
        CompleteWriting();
        base.Dispose(disposing);
    }
}
