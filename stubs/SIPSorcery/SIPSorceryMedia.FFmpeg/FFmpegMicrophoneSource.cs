// Stand-in for the SIPSorceryMedia.FFmpeg FFmpegMicrophoneSource: there is no device, so it offers PCMU at
// 8 kHz mono and never produces a sample.
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.FFmpeg;

public sealed class FFmpegMicrophoneSource(string path, IAudioEncoder audioEncoder, uint frameSize)
{
    public event Action<uint, byte[]>? OnAudioSourceEncodedSample;
    public event Action<AudioSamplingRatesEnum, uint, short[]>? OnAudioSourceRawSample;

    public List<AudioFormat> GetAudioSourceFormats() => [new AudioFormat { ClockRate = 8000, ChannelCount = 1 }];

    public void SetAudioSourceFormat(AudioFormat format)
    {
    }

    public Task StartAudio() => Task.CompletedTask;
    public Task PauseAudio() => Task.CompletedTask;
    public Task ResumeAudio() => Task.CompletedTask;
    public Task CloseAudio() => Task.CompletedTask;
}
