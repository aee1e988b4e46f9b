using System;
using System.Runtime.InteropServices;

namespace GalteVex.V2.Core.Platform;

/// <summary>
/// Shared detection of whether the current process runs inside the macOS App Sandbox, so
/// callers can tell sandbox semantics apply.
/// </summary>
public static class AppSandbox
{
    /// <summary>
    /// True when running on macOS with an App Sandbox container id set.
    /// </summary>
    public static bool IsMacSandboxed { get; } =
        RuntimeInformation.IsOSPlatform(OSPlatform.OSX) &&
        !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("APP_SANDBOX_CONTAINER_ID"));
}
