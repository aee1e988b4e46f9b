// Stand-in for the SIPSorceryMedia.FFmpeg FfmpegLogLevelEnum enumeration.
namespace SIPSorceryMedia.FFmpeg;

public enum FfmpegLogLevelEnum
{
    AV_LOG_WARNING = 24,
}
