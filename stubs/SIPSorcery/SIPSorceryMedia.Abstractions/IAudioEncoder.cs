// Stand-in for the SIPSorceryMedia.Abstractions IAudioEncoder interface.
namespace SIPSorceryMedia.Abstractions;

public interface IAudioEncoder
{
    short[] DecodeAudio(byte[] encodedSample, AudioFormat format);
}
