/*
 * Turns one raw capture buffer into mono 16 kHz little-endian 16-bit PCM in three stages. It
 * decodes the interleaved samples by encoding and bit depth, averaging the channels into floats in
 * roughly the -1..1 range. When the source rate differs, it linearly resamples those floats, then
 * scales and clamps them back to 16-bit. Each call keeps no state, so resampling starts fresh at
 * every buffer boundary.
 */
using System.Buffers.Binary;
using NAudio.Wave;

namespace GalteVex.V2.Audio.Capture;

internal static class AudioConverter
{
    /// <summary>
    /// This output rate is also used by the capture sources and the file loader to request or label
    /// 16 kHz audio.
    /// </summary>
    public const int TargetSampleRate = 16000;

    /// <summary>
    /// Converts a captured buffer (any common capture format) to mono 16 kHz little-endian PCM16.
    /// </summary>
    public static byte[] ToMono16kPcm16(byte[] buffer, int count, WaveFormat format)
    {
        // Extensible formats are mapped to their standard encoding so the switch below sees
        // IeeeFloat or Pcm rather than the extensible tag.
        if (format is WaveFormatExtensible extensible)
        {
            format = extensible.ToStandardWaveFormat();
        }

        // Any encoding or bit depth not listed here falls through to the 16-bit reader.
        float[] mono = format.Encoding switch
        {
            WaveFormatEncoding.IeeeFloat => Float32ToMono(buffer, count, format.Channels),
            WaveFormatEncoding.Pcm when format.BitsPerSample == 16 => Pcm16ToMono(buffer, count, format.Channels),
            WaveFormatEncoding.Pcm when format.BitsPerSample == 32 => Pcm32ToMono(buffer, count, format.Channels),
            _ => Pcm16ToMono(buffer, count, format.Channels)
        };

        if (format.SampleRate != TargetSampleRate)
        {
            mono = Resample(mono, format.SampleRate, TargetSampleRate);
        }

        var output = new byte[mono.Length * 2];
        for (var i = 0; i < mono.Length; i++)
        {
            // Scaling by 32767 and then clamping keeps out-of-range float input at the limit
            // instead of wrapping; for example 1.2 becomes 32767.
            var s = (short)Math.Clamp((int)(mono[i] * short.MaxValue), short.MinValue, short.MaxValue);
            BinaryPrimitives.WriteInt16LittleEndian(output.AsSpan(i * 2, 2), s);
        }

        return output;
    }

    private static float[] Float32ToMono(byte[] buf, int count, int channels)
    {
        if (channels < 1)
        {
            channels = 1;
        }

        // Only whole frames are read, so with stereo float (8 bytes per frame) a count of 20 gives
        // 2 frames and the last 4 bytes are dropped. A channel count below 1 is treated as 1, so
        // the division is never by zero.
        var frames = count / (4 * channels);
        var output = new float[frames];
        for (var i = 0; i < frames; i++)
        {
            var sum = 0f;
            for (var c = 0; c < channels; c++)
            {
                var bits = BinaryPrimitives.ReadInt32LittleEndian(buf.AsSpan((i * channels + c) * 4, 4));
                sum += BitConverter.Int32BitsToSingle(bits);
            }

            output[i] = sum / channels;
        }

        return output;
    }

    private static float[] Pcm16ToMono(byte[] buf, int count, int channels)
    {
        if (channels < 1)
        {
            channels = 1;
        }

        var frames = count / (2 * channels);
        var output = new float[frames];
        for (var i = 0; i < frames; i++)
        {
            var sum = 0;
            for (var c = 0; c < channels; c++)
            {
                sum += BinaryPrimitives.ReadInt16LittleEndian(buf.AsSpan((i * channels + c) * 2, 2));
            }

            // Dividing by channels times 32768 averages and normalizes in one step; stereo samples
            // 16384 and -16384 give 0.
            output[i] = sum / (channels * 32768f);
        }

        return output;
    }

    private static float[] Pcm32ToMono(byte[] buf, int count, int channels)
    {
        if (channels < 1)
        {
            channels = 1;
        }

        var frames = count / (4 * channels);
        var output = new float[frames];
        for (var i = 0; i < frames; i++)
        {
            long sum = 0;
            for (var c = 0; c < channels; c++)
            {
                sum += BinaryPrimitives.ReadInt32LittleEndian(buf.AsSpan((i * channels + c) * 4, 4));
            }

            // Summing into a long keeps several full-scale 32-bit channels from overflowing before
            // the average is taken.
            output[i] = (float)(sum / (channels * 2147483648.0));
        }

        return output;
    }

    private static float[] Resample(float[] samples, int srcRate, int dstRate)
    {
        if (srcRate == dstRate || samples.Length == 0)
        {
            return samples;
        }

        var ratio = dstRate / (double)srcRate;
        // The output length is truncated, so 1000 samples at 44.1 kHz yield 362 outputs at 16 kHz.
        var dstLength = (int)(samples.Length * ratio);
        var output = new float[dstLength];
        for (var i = 0; i < dstLength; i++)
        {
            // Each output reads position i divided by the ratio and blends the two neighbouring
            // inputs by the fraction. From 44.1 kHz, output 1 reads position 2.75625 and mixes
            // samples 2 and 3. next is clamped so the last output never reads past the input.
            var pos = i / ratio;
            var idx = (int)pos;
            var next = Math.Min(idx + 1, samples.Length - 1);
            var frac = pos - idx;
            output[i] = (float)(samples[idx] * (1 - frac) + samples[next] * frac);
        }

        return output;
    }
}
