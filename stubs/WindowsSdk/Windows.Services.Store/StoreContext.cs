// Stand-in for the Microsoft Store (Windows.Services.Store.StoreContext). Nothing is bought here: the app
// licence has no add-ons, no add-on is associated, a purchase is never completed and there are no
// package updates.
using Windows.Foundation;

namespace Windows.Services.Store;

public sealed class StoreContext
{
    private StoreContext() { }

    public static StoreContext GetDefault() => new();

    /// <summary>Never raised: the licences of this store never change.</summary>
    public event Action<StoreContext, object>? OfflineLicensesChanged { add { } remove { } }

    public Task<StoreAppLicense> GetAppLicenseAsync() => Task.FromResult(new StoreAppLicense());

    public Task<StoreProductQueryResult> GetAssociatedStoreProductsAsync(IEnumerable<string> productKinds) =>
        Task.FromResult(new StoreProductQueryResult());

    public Task<StorePurchaseResult> RequestPurchaseAsync(string storeId) =>
        Task.FromResult(new StorePurchaseResult(StorePurchaseStatus.NotPurchased));

    public Task<string> GetCustomerPurchaseIdAsync(string serviceTicket, string publisherUserId) =>
        Task.FromResult(string.Empty);

    public AsyncOperation<IReadOnlyList<StorePackageUpdate>> GetAppAndOptionalStorePackageUpdatesAsync() =>
        new(Array.Empty<StorePackageUpdate>());

    /// <summary>Completes only when there is nothing to install; this store installs nothing.</summary>
    public AsyncOperationWithProgress<StorePackageUpdateResult, StorePackageUpdateStatus> RequestDownloadAndInstallStorePackageUpdatesAsync(
        IEnumerable<StorePackageUpdate> storePackageUpdates) =>
        new(new StorePackageUpdateResult(storePackageUpdates.Any() ? StorePackageUpdateState.OtherError : StorePackageUpdateState.Completed));
}
