// Stand-in for the SIPSorcery.Net RTCPeerConnectionState enumeration.
namespace SIPSorcery.Net;

public enum RTCPeerConnectionState
{
    connected,
    disconnected,
    failed,
}
