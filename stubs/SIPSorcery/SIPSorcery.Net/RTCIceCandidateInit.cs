// Stand-in for the SIPSorcery.Net RTCIceCandidateInit class.
namespace SIPSorcery.Net;

public sealed class RTCIceCandidateInit
{
    public string candidate { get; set; } = "";
}
