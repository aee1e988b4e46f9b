// Stand-in for the SIPSorcery.Net MediaStreamTrack class (audio only).
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

public sealed class MediaStreamTrack(List<AudioFormat> formats, MediaStreamStatusEnum streamStatus)
{
    internal List<AudioFormat> Formats => formats;
}
