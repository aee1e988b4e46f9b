namespace GalteVex.V2.AppLauncher;

/// <summary>Names the running OS as the catalog's link key: "windows", "macos", "linux" or "unknown".</summary>
public sealed class OsPlatformKeyProvider : IPlatformKeyProvider
{
    public string Current { get; } =
        OperatingSystem.IsWindows() ? "windows"
        : OperatingSystem.IsMacOS() ? "macos"
        : OperatingSystem.IsLinux() ? "linux"
        : "unknown";
}
