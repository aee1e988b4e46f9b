namespace GalteVex.V2.Core.Hardware;

/// <summary>
/// Contract constants for the GPU thermal guard: setting keys, temperature limits
/// and usage modes.
/// </summary>
public static class GpuThermal
{
    /// <summary>Setting key for the prevent-sleep switch.</summary>
    public const string KeyPreventSleep = "python.gpu.preventSleep";
    /// <summary>Setting key for the thermal limit in degrees Celsius.</summary>
    public const string KeyThermalLimitC = "python.gpu.thermalLimitC";
    /// <summary>Setting key for the usage mode.</summary>
    public const string KeyUsageMode = "python.gpu.usageMode";

    /// <summary>
    /// Thermal limits in degrees Celsius; OffC is zero, presumably meaning no limit.
    /// </summary>
    public const int OffC = 0;
    public const int CoolC = 75;
    public const int BalancedC = 80;
    public const int PerformanceC = 85;

    /// <summary>
    /// Usage modes stored under KeyUsageMode; each maps to a pause length in UsageModeDelaySeconds.
    /// </summary>
    public const int UsageFull = 0;
    public const int UsageBalanced = 1;
    public const int UsageQuiet = 2;

    /// <summary>Delay in seconds for the given usage mode: 0.15 for balanced,
    /// 0.4 for quiet, otherwise none.</summary>
    public static double UsageModeDelaySeconds(int usageMode)
    {
        if (usageMode == UsageBalanced)
        {
            return 0.15;
        }
        if (usageMode == UsageQuiet)
        {
            return 0.4;
        }
        // Full and any unknown or out-of-range mode get no pause, so a bad stored value never
        // slows work.
        return 0.0;
    }
}
