using System.Text.Json;

namespace GalteVex.V2.Voice;

/// <summary>
/// Holds paths to a voice model <c>.onnx</c> and its companion <c>.onnx.json</c>.
/// </summary>
/// <param name="OnnxPath">Path to the ONNX voice model.</param>
/// <param name="OnnxJsonPath">Path to the voice config JSON.</param>
/// <param name="SampleRate">Sample rate of the voice model.</param>
public sealed record PiperVoiceFiles(string OnnxPath, string OnnxJsonPath, int SampleRate);
