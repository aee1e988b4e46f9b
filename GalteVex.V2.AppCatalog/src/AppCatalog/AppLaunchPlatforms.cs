/*
 * Per-OS launch details for an app; either platform may be absent.
 */
namespace GalteVex.V2.AppCatalog;

public sealed record AppLaunchPlatforms
{
    public WindowsLaunch? Windows { get; init; }
    public MacosLaunch? Macos { get; init; }
}
