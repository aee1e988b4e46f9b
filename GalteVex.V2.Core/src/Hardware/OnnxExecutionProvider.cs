namespace GalteVex.V2.Core.Hardware;

/// <summary>
/// ONNX Runtime execution providers, as ranked in <see cref="HardwareProfile.PreferredOnnxProviders"/>.
/// </summary>
public enum OnnxExecutionProvider
{
    CPU,
    CUDA,
    DirectML,
    CoreML,
    OpenVINO,
    QNN,
}
