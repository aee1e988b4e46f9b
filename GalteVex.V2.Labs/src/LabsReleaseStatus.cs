namespace GalteVex.V2.Labs;

public sealed record LabsReleaseStatus(LabsReleaseVerdict Verdict, DateTimeOffset? TrustedUtc, DateTimeOffset ExpiresUtc, string Reason = "")
{
    /// <summary>
    /// Only Ok permits running; every other verdict blocks, whatever TrustedUtc holds.
    /// </summary>
    public bool MayRun => Verdict == LabsReleaseVerdict.Ok;
}
