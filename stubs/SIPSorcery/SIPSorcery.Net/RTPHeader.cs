// Stand-in for the SIPSorcery.Net RTPHeader class.
namespace SIPSorcery.Net;

public sealed class RTPHeader
{
    public uint SyncSource { get; set; }
    public ushort SequenceNumber { get; set; }
    public uint Timestamp { get; set; }
    public int PayloadType { get; set; }
    public int MarkerBit { get; set; }
}
