// Stand-in for Windows.Services.Store.StorePurchaseResult.
namespace Windows.Services.Store;

/// <summary>
/// Unlike the WinRT class, this stub has only Status, with no ExtendedError.
/// </summary>
public sealed class StorePurchaseResult(StorePurchaseStatus status)
{
    public StorePurchaseStatus Status { get; } = status;
}
