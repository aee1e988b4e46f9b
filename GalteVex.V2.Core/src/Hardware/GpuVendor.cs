namespace GalteVex.V2.Core.Hardware;

/// <summary>
/// GPU maker. None means no display adapter was found; Unknown means one was found but its maker
/// was not recognised.
/// </summary>
public enum GpuVendor
{
    None,
    Unknown,
    Nvidia,
    Amd,
    Intel,
    Apple,
}
