// Stand-in for Windows.Services.Store.StorePackageUpdateState.
namespace Windows.Services.Store;

/// <summary>
/// Only two states here; the WinRT enum also has Pending, Downloading, Deploying, Canceled and
/// others.
/// </summary>
public enum StorePackageUpdateState
{
    Completed,
    OtherError,
}
