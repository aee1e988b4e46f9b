namespace GalteVex.V2.BackgroundWork;

/// <summary>The limits under which Low-priority background work may start.</summary>
public interface IBackgroundPressurePolicy
{
    int MaxParallel { get; }
    bool PauseWhileUserActive { get; }

    /// <summary>CPU use above this fraction (0–1) counts as pressure.</summary>
    double CpuCeiling { get; }

    /// <summary>Free memory below this fraction (0–1) of the total counts as pressure.</summary>
    double MinFreeMemoryFraction { get; }

    int GpuTempCeilingC { get; }

    /// <summary>Local time of day the allowed window opens; null means no window.</summary>
    TimeSpan? AllowedHoursStart { get; }

    TimeSpan? AllowedHoursEnd { get; }
}
