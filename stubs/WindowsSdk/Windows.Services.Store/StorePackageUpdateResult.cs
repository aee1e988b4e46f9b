// Stand-in for Windows.Services.Store.StorePackageUpdateResult.
namespace Windows.Services.Store;

/// <summary>
/// Unlike the WinRT class, this stub has only OverallState, with no StorePackageUpdateStatuses.
/// </summary>
public sealed class StorePackageUpdateResult(StorePackageUpdateState overallState)
{
    public StorePackageUpdateState OverallState { get; } = overallState;
}
