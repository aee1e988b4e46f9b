namespace GalteVex.V2.Core.Updates;

/// <summary>Whether updates are waiting, whether any is mandatory, and how many packages.</summary>
public sealed record AppUpdateCheckResult(bool UpdateAvailable, bool Mandatory, int PackageCount)
{
    public static AppUpdateCheckResult None { get; } = new(false, false, 0);
}
