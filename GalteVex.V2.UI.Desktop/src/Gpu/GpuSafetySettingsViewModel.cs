using System;
using GalteVex.V2.Core.Hardware;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalteVex.V2.UI.Desktop.Gpu;

/// <summary>
/// ViewModel for the GPU safety settings page. Backs the three
/// controls with <see cref="IGpuRuntimePolicy"/>, persisting on every
/// change.
/// </summary>
public sealed partial class GpuSafetySettingsViewModel : ObservableObject
{
    private readonly IGpuRuntimePolicy _policy;

    /// <summary>Thermal trip-points offered, in display order
    /// (off, 75, 80, 85 °C). Index 0 means trip protection disabled.</summary>
    private static readonly int[] ThermalByIndex = [GpuThermal.OffC, GpuThermal.CoolC, GpuThermal.BalancedC, GpuThermal.PerformanceC];

    public GpuSafetySettingsViewModel(IGpuRuntimePolicy policy)
    {
        _policy = policy;
        // The backing fields are set directly, not through the properties, so loading the stored
        // values raises no change callbacks and writes nothing back to the policy.
        _preventSleep = policy.PreventSleep;
        _thermalLimitIndex = IndexForLimit(policy.ThermalLimitC);
        // Stored usage modes outside 0 to 2 are pinned to the nearest end, e.g. 5 shows as mode 2.
        _usageMode = Math.Clamp(policy.UsageMode, GpuThermal.UsageFull, GpuThermal.UsageQuiet);
    }

    private static int IndexForLimit(int celsius)
    {
        for (var i = 0; i < ThermalByIndex.Length; i++)
            if (ThermalByIndex[i] == celsius)
                return i;
        // Disabled is 0; any other positive value that is not offered falls
        // back to the 80 °C trip-point rather than silently turning trip
        // protection off. A zero or negative value yields 0.
        return celsius > 0 ? 2 : 0;
    }

    [ObservableProperty] private bool _preventSleep;
    partial void OnPreventSleepChanged(bool value) => _policy.PreventSleep = value;

    [ObservableProperty] private int _thermalLimitIndex;
    /// <summary>
    /// Out-of-range indexes are clamped rather than thrown on, so a stray value such as -1 or 7
    /// from the view writes the off or 85 °C entry instead of faulting.
    /// </summary>
    partial void OnThermalLimitIndexChanged(int value)
        => _policy.ThermalLimitC = ThermalByIndex[Math.Clamp(value, 0, ThermalByIndex.Length - 1)];

    [ObservableProperty] private int _usageMode;
    /// <summary>
    /// The clamp keeps the policy within 0 to 2 even when the property itself holds a larger value.
    /// </summary>
    partial void OnUsageModeChanged(int value) => _policy.UsageMode = Math.Clamp(value, GpuThermal.UsageFull, GpuThermal.UsageQuiet);
}
