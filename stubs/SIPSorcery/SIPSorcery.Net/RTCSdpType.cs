// Stand-in for the SIPSorcery.Net RTCSdpType enumeration.
namespace SIPSorcery.Net;

public enum RTCSdpType
{
    answer,
    offer,
}
