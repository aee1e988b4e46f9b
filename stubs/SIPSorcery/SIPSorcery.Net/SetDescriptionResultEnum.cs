// Stand-in for the SIPSorcery.Net SetDescriptionResultEnum enumeration.
namespace SIPSorcery.Net;

public enum SetDescriptionResultEnum
{
    OK,
    Error,
}
