// Stand-in for the SIPSorcery.Net RTPPacket class.
namespace SIPSorcery.Net;

public sealed class RTPPacket
{
    public RTPHeader Header { get; set; } = new();
    public byte[] Payload { get; set; } = [];
}
