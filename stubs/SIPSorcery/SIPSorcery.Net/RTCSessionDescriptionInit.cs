// Stand-in for the SIPSorcery.Net RTCSessionDescriptionInit class.
namespace SIPSorcery.Net;

public sealed class RTCSessionDescriptionInit
{
    public RTCSdpType type { get; set; }
    public string sdp { get; set; } = "";
}
