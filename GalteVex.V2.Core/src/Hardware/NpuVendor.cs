/*
 * NPU maker in HardwareProfile.Npu; None, value 0, is the unset default.
 */
namespace GalteVex.V2.Core.Hardware;

public enum NpuVendor
{
    None,
    Intel,
    Amd,
    Qualcomm,
    Apple,
}
