// Stand-in for Windows.Services.Store.StoreAppLicense: an app licence without any add-on licence.
namespace Windows.Services.Store;

public sealed class StoreAppLicense
{
    public IReadOnlyDictionary<string, StoreLicense> AddOnLicenses { get; } = new Dictionary<string, StoreLicense>();
}
