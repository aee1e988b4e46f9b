// Stand-in for the SIPSorcery.Net SDPMediaTypesEnum enumeration.
namespace SIPSorcery.Net;

public enum SDPMediaTypesEnum
{
    audio,
}
