// Stand-in for the SIPSorcery.Net RTCConfiguration class.
namespace SIPSorcery.Net;

public sealed class RTCConfiguration
{
    public List<RTCIceServer> iceServers { get; set; } = [];
}
