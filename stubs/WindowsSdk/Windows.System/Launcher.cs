// Stand-in for the WinRT Windows.System.Launcher: no URI scheme is registered here, so every query
// answers NotSupported and no launch happens.
namespace Windows.System;

public static class Launcher
{
    public static Task<LaunchQuerySupportStatus> QueryUriSupportAsync(Uri uri, LaunchQuerySupportType launchQuerySupportType)
        => Task.FromResult(LaunchQuerySupportStatus.NotSupported);

    public static Task<bool> LaunchUriAsync(Uri uri) => Task.FromResult(false);
}
