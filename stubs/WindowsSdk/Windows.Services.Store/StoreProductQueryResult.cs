// Stand-in for Windows.Services.Store.StoreProductQueryResult: no products are associated with the app.
namespace Windows.Services.Store;

public sealed class StoreProductQueryResult
{
    public IReadOnlyDictionary<string, StoreProduct> Products { get; } = new Dictionary<string, StoreProduct>();
    public Exception? ExtendedError { get; }
}
