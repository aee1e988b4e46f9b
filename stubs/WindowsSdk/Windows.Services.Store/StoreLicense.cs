// Stand-in for Windows.Services.Store.StoreLicense (an add-on licence); the stand-in store issues none.
namespace Windows.Services.Store;

public sealed class StoreLicense
{
    private StoreLicense() { }

    public bool IsActive { get; }
    public string SkuStoreId { get; } = string.Empty;
}
