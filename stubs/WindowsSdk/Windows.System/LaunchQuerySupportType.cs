// Stand-in for the WinRT Windows.System.LaunchQuerySupportType enumeration.
namespace Windows.System;

public enum LaunchQuerySupportType
{
    Uri,
    UriForResults,
}
