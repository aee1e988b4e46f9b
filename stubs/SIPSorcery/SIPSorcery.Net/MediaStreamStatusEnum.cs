// Stand-in for the SIPSorcery.Net MediaStreamStatusEnum enumeration.
namespace SIPSorcery.Net;

public enum MediaStreamStatusEnum
{
    SendRecv,
}
