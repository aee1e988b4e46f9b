// Stand-in for the SIPSorceryMedia.Abstractions AudioFormat structure.
namespace SIPSorceryMedia.Abstractions;

public struct AudioFormat
{
    public int ClockRate { get; set; }
    public int ChannelCount { get; set; }
}
