using System.Buffers.Binary;
using GalteVex.V2.Audio.Capture;

namespace GalteVex.V2.VoiceGeneration.Core;

/// <summary>
/// Reads the header of a WAV that arrives in pieces, and mends the size fields of one that was
/// written before its length was known.
/// </summary>
public static class WavStreamParser
{
    /// <summary>
    /// False until the bytes hold the RIFF/WAVE header, the fmt chunk and the data chunk's header;
    /// a caller that streams keeps appending and asks again.
    /// </summary>
    public static bool TryParseHeader(byte[] bytes, out WavFormatInfo info)
    {
        info = default;
        if (!WavAudio.TryReadFormat(bytes, out var sampleRate, out var channels, out var bits, out var dataOffset, out _))
            return false;
        info = new WavFormatInfo(sampleRate, channels, bits, dataOffset);
        return true;
    }

    /// <summary>
    /// Rewrites the RIFF size and the data chunk size from the buffer's real length; a buffer
    /// that is not a WAV is left as it is.
    /// </summary>
    public static void FixHeaderSizes(byte[] wav)
    {
        if (!TryParseHeader(wav, out var info)) return;
        BinaryPrimitives.WriteUInt32LittleEndian(wav.AsSpan(4, 4), (uint)(wav.Length - 8));
        BinaryPrimitives.WriteUInt32LittleEndian(wav.AsSpan(info.DataOffset - 4, 4), (uint)(wav.Length - info.DataOffset));
    }
}
