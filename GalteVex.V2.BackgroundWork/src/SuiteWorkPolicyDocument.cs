namespace GalteVex.V2.BackgroundWork;

/// <summary>
/// The suite-wide background-work policy. Percentages are whole numbers; allowed hours are
/// "HH:mm" local times.
/// </summary>
public sealed record SuiteWorkPolicyDocument
{
    public int MaxParallel { get; init; } = 2;
    public bool PauseWhileActive { get; init; } = true;
    public int CpuCeilingPercent { get; init; } = 80;
    public int MinFreeMemoryPercent { get; init; } = 10;
    public int GpuTempCeilingC { get; init; } = 80;
    public int GpuUtilCeilingPercent { get; init; } = 90;
    public bool AllowedHoursEnabled { get; init; }
    public string? AllowedHoursStart { get; init; }
    public string? AllowedHoursEnd { get; init; }
}
