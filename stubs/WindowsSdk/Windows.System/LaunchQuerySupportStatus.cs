// Stand-in for the WinRT Windows.System.LaunchQuerySupportStatus enumeration.
namespace Windows.System;

public enum LaunchQuerySupportStatus
{
    Available,
    AppNotInstalled,
    AppUnavailable,
    NotSupported,
    Unknown,
}
