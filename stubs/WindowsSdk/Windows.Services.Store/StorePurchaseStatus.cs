// Stand-in for Windows.Services.Store.StorePurchaseStatus.
namespace Windows.Services.Store;

public enum StorePurchaseStatus
{
    Succeeded,
    AlreadyPurchased,
    NotPurchased,
    NetworkError,
    ServerError,
}
