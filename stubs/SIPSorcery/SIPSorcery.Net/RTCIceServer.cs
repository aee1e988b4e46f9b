// Stand-in for the SIPSorcery.Net RTCIceServer class.
namespace SIPSorcery.Net;

public sealed class RTCIceServer
{
    public string urls { get; set; } = "";
    public string username { get; set; } = "";
    public string credential { get; set; } = "";
}
