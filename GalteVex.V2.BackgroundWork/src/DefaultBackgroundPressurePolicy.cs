namespace GalteVex.V2.BackgroundWork;

/// <summary>
/// The built-in limits, the same defaults the background-work settings panel shows.
/// </summary>
public sealed class DefaultBackgroundPressurePolicy : IBackgroundPressurePolicy
{
    public int MaxParallel => 2;
    public bool PauseWhileUserActive => true;
    public double CpuCeiling => 0.80;
    public double MinFreeMemoryFraction => 0.10;
    public int GpuTempCeilingC => 80;
    public TimeSpan? AllowedHoursStart => null;
    public TimeSpan? AllowedHoursEnd => null;
}
