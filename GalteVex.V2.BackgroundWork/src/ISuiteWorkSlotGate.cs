namespace GalteVex.V2.BackgroundWork;

/// <summary>Shares background-work slots between the suite's apps.</summary>
public interface ISuiteWorkSlotGate
{
    /// <summary>A lease to dispose when the work ends, or null when no slot is free now.</summary>
    IDisposable? TryAcquire(int maxParallel);
}
