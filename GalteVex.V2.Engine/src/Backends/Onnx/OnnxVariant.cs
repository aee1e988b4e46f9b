using System.Text.Json.Serialization;

namespace GalteVex.V2.Engine.Backends.Onnx;

/// <summary>
/// One build of an ONNX family: its id (also the sub-folder in the family's repository) and the
/// execution provider it targets ("cpu", "dml", "cuda"...).
/// </summary>
public sealed class OnnxVariant
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("ep")]
    public string Ep { get; set; } = "";
}
