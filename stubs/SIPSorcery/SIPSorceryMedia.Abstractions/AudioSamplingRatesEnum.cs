// Stand-in for the SIPSorceryMedia.Abstractions AudioSamplingRatesEnum enumeration.
namespace SIPSorceryMedia.Abstractions;

public enum AudioSamplingRatesEnum
{
    Rate8KHz = 8000,
    Rate16KHz = 16000,
}
