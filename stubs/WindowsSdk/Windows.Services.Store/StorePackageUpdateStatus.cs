// Stand-in for Windows.Services.Store.StorePackageUpdateStatus (download progress of a package update).
namespace Windows.Services.Store;

public readonly record struct StorePackageUpdateStatus(double PackageDownloadProgress);
