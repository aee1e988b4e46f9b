namespace GalteVex.V2.Core.Hardware;

/// <summary>
/// GPU power and thermal safety settings (see <see cref="GpuThermal"/> for keys, limits and modes).
/// </summary>
public interface IGpuRuntimePolicy
{
    bool PreventSleep { get; set; }

    /// <summary>Thermal limit in degrees Celsius; <see cref="GpuThermal.OffC"/> means none.</summary>
    int ThermalLimitC { get; set; }

    /// <summary>One of <see cref="GpuThermal.UsageFull"/>, <see cref="GpuThermal.UsageBalanced"/>,
    /// <see cref="GpuThermal.UsageQuiet"/>.</summary>
    int UsageMode { get; set; }
}
