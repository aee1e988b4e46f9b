// Stand-in for the SIPSorceryMedia.FFmpeg FFmpegInit class; there are no FFmpeg natives to load.
namespace SIPSorceryMedia.FFmpeg;

public static class FFmpegInit
{
    public static void Initialise(FfmpegLogLevelEnum logLevel)
    {
    }
}
