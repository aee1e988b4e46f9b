// Stand-in for Windows.Services.Store.StorePackageUpdate; the stand-in store offers none.
namespace Windows.Services.Store;

public sealed class StorePackageUpdate
{
    private StorePackageUpdate() { }

    public bool Mandatory { get; }
}
