// Stand-in for the SIPSorceryMedia.Abstractions EncodedAudioFrame class.
namespace SIPSorceryMedia.Abstractions;

public sealed class EncodedAudioFrame
{
    public byte[] EncodedAudio { get; set; } = [];
    public AudioFormat AudioFormat { get; set; }
}
