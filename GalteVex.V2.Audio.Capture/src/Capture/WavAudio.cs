using System.Buffers.Binary;

namespace GalteVex.V2.Audio.Capture;

/// <summary>
/// The RIFF/WAVE container around PCM: reads a header's format, and writes the standard 44-byte
/// PCM header.
/// </summary>
public static class WavAudio
{
    /// <summary>
    /// Walks the chunks up to the data chunk. The data length is the declared one, or the bytes
    /// present when the declared size is zero or runs past them (a header written while streaming).
    /// </summary>
    public static bool TryReadFormat(byte[] wav, out int sampleRate, out int channels, out int bits,
        out int dataOffset, out int dataLength)
    {
        sampleRate = channels = bits = dataOffset = dataLength = 0;
        if (wav.Length < 12 || !wav.AsSpan(0, 4).SequenceEqual("RIFF"u8) || !wav.AsSpan(8, 4).SequenceEqual("WAVE"u8))
            return false;

        var haveFormat = false;
        long pos = 12;
        while (pos + 8 <= wav.Length)
        {
            var id = wav.AsSpan((int)pos, 4);
            uint size = BinaryPrimitives.ReadUInt32LittleEndian(wav.AsSpan((int)pos + 4, 4));
            if (id.SequenceEqual("fmt "u8))
            {
                if (size < 16 || pos + 8 + 16 > wav.Length) return false;
                var fmt = wav.AsSpan((int)pos + 8, 16);
                channels = BinaryPrimitives.ReadUInt16LittleEndian(fmt[2..]);
                sampleRate = (int)BinaryPrimitives.ReadUInt32LittleEndian(fmt[4..]);
                bits = BinaryPrimitives.ReadUInt16LittleEndian(fmt[14..]);
                haveFormat = true;
            }
            else if (id.SequenceEqual("data"u8))
            {
                if (!haveFormat) return false;
                dataOffset = (int)pos + 8;
                int available = wav.Length - dataOffset;
                dataLength = size == 0 || size > available ? available : (int)size;
                return true;
            }
            // Chunks are padded to an even length.
            pos += 8 + size + (size & 1);
        }
        return false;
    }

    /// <summary>The 44-byte PCM header for <paramref name="dataLength"/> bytes of samples.</summary>
    public static byte[] Header(int sampleRate, int channels, short bits, int dataLength)
    {
        var header = new byte[44];
        var span = header.AsSpan();
        int blockAlign = channels * (bits / 8);
        "RIFF"u8.CopyTo(span);
        BinaryPrimitives.WriteUInt32LittleEndian(span[4..], (uint)(36 + dataLength));
        "WAVE"u8.CopyTo(span[8..]);
        "fmt "u8.CopyTo(span[12..]);
        BinaryPrimitives.WriteUInt32LittleEndian(span[16..], 16);
        BinaryPrimitives.WriteUInt16LittleEndian(span[20..], 1);
        BinaryPrimitives.WriteUInt16LittleEndian(span[22..], (ushort)channels);
        BinaryPrimitives.WriteUInt32LittleEndian(span[24..], (uint)sampleRate);
        BinaryPrimitives.WriteUInt32LittleEndian(span[28..], (uint)(sampleRate * blockAlign));
        BinaryPrimitives.WriteUInt16LittleEndian(span[32..], (ushort)blockAlign);
        BinaryPrimitives.WriteUInt16LittleEndian(span[34..], (ushort)bits);
        "data"u8.CopyTo(span[36..]);
        BinaryPrimitives.WriteUInt32LittleEndian(span[40..], (uint)dataLength);
        return header;
    }
}
