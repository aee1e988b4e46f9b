// Stand-in for the SIPSorcery.Net RTCIceCandidate class.
namespace SIPSorcery.Net;

public sealed class RTCIceCandidate(string candidate)
{
    public string toJSON() => System.Text.Json.JsonSerializer.Serialize(new RTCIceCandidateInit { candidate = candidate });
}
