using System.Collections.Generic;

namespace GalteVex.V2.Capabilities;

/// <summary>
/// Arguments are plain strings; callers parse numbers or flags themselves.
/// </summary>
public sealed class CapabilityRequest
{
    public string CapabilityId { get; init; } = string.Empty;

    /// <summary>App-defined string arguments, e.g. "prompt", "modelName"
    /// (imagegen) or "title", "mode" (voice). Unknown keys are ignored.</summary>
    public IReadOnlyDictionary<string, string> Args { get; init; }
        = new Dictionary<string, string>();

    /// <summary>Argument lookup; null when the key is absent.</summary>
    public string? Arg(string name) => Args.TryGetValue(name, out var v) ? v : null;

    /// <summary>Input bytes (audio for asr; channel-major for separate).</summary>
    public byte[]? Data { get; init; }

    /// <summary>"int16" for asr PCM; separate input is fp32 by contract.</summary>
    public string? DataFormat { get; init; }

    /// <summary>
    /// Applies only when the caller sets nothing: 16000 Hz mono, so a bare asr request carries
    /// those values even if the audio differs.
    /// </summary>
    public int SampleRate { get; init; } = 16000;
    public int Channels { get; init; } = 1;
}
