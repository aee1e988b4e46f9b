// Stand-in for Windows.Services.Store.StoreProduct; the stand-in store lists none.
namespace Windows.Services.Store;

public sealed class StoreProduct
{
    private StoreProduct() { }

    public string Title { get; } = string.Empty;
    public string ProductKind { get; } = string.Empty;
}
