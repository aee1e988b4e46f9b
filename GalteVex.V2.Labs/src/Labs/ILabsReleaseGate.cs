namespace GalteVex.V2.Labs;

/// <summary>The Labs build's expiry check on trusted time.</summary>
public interface ILabsReleaseGate
{
    /// <summary>The result of the last verification; null until one has run.</summary>
    LabsReleaseStatus? StartupStatus { get; }

    LabsReleaseOptions Options { get; }

    /// <summary>Trusted current time, or null when it has not been verified.</summary>
    DateTimeOffset? TrustedUtcNow { get; }

    bool IsExpired { get; }

    Task<LabsReleaseStatus> VerifyStartupAsync(CancellationToken ct = default);
}
