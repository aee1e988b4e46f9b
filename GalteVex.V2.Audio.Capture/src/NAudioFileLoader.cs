/*
 * Turns an input stream and a format hint into LoadedAudio. Hints of wav, wave and pcm pass the
 * stream through unchanged and labelled as 16 kHz mono, as does any format when decoding is not
 * requested or not on Windows. Otherwise, on Windows, the input is decoded through Media
 * Foundation and resampled into an in-memory 16 kHz mono 16-bit buffer. All work runs
 * synchronously and is returned as a completed task.
 */
using System.Runtime.Versioning;

namespace GalteVex.V2.Audio.Capture;

public sealed class NAudioFileLoader : IAudioFileLoader
{
    public Task<LoadedAudio> LoadAsync(Stream input, string format, bool decodeToPcm, CancellationToken ct = default)
    {
        // The hint is normalized, so ".MP3" becomes "mp3", and a null or empty hint is treated as
        // wav.
        var ext = (format ?? string.Empty).TrimStart('.').ToLowerInvariant();
        if (string.IsNullOrEmpty(ext))
        {
            ext = "wav";
        }

        // Raw WAV (and already-PCM) data can pass straight through.
        if (ext is "wav" or "wave" or "pcm")
        {
            return Task.FromResult(new LoadedAudio(input, ext == "wave" ? "wav" : ext, 16000, 1));
        }

        // Other containers: decode with Media Foundation on Windows if asked; otherwise hand raw bytes on.
        if (decodeToPcm && OperatingSystem.IsWindows())
        {
            return Task.FromResult(DecodeToPcm16(input));
        }

        return Task.FromResult(new LoadedAudio(input, ext, 16000, 1));
    }

    [SupportedOSPlatform("windows")]
    private static LoadedAudio DecodeToPcm16(Stream input)
    {
        using var reader = new NAudio.Wave.StreamMediaFoundationReader(input);
        using var resampler = new NAudio.Wave.MediaFoundationResampler(reader, new NAudio.Wave.WaveFormat(AudioConverter.TargetSampleRate, 16, 1)) { ResamplerQuality = 60 };
        var output = new MemoryStream();
        var chunk = new byte[65536];
        int read;
        // The resampler is read in 64 KB chunks until it returns 0, so the whole decoded audio is
        // held in memory.
        while ((read = resampler.Read(chunk, 0, chunk.Length)) > 0)
        {
            output.Write(chunk, 0, read);
        }

        // The buffer is rewound so the caller reads from the start.
        output.Position = 0;
        return new LoadedAudio(output, "pcm16", AudioConverter.TargetSampleRate, 1);
    }
}
