// Stand-in for the SIPSorcery.Media AudioEncoder: decodes G.711 mu-law (PCMU), the format the stand-in
// microphone offers.
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Media;

public sealed class AudioEncoder(bool includeLinearFormats = false, bool includeOpus = false) : IAudioEncoder
{
    public short[] DecodeAudio(byte[] encodedSample, AudioFormat format)
    {
        var pcm = new short[encodedSample.Length];
        for (var i = 0; i < pcm.Length; i++)
        {
            var u = ~encodedSample[i] & 0xFF;
            var t = (((u & 0x0F) << 3) + 0x84) << ((u & 0x70) >> 4);
            pcm[i] = (short)((u & 0x80) != 0 ? 0x84 - t : t - 0x84);
        }
        return pcm;
    }
}
