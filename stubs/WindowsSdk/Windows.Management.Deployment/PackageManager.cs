// Stand-in for the WinRT Windows.Management.Deployment.PackageManager: no packages are installed here.
using Windows.ApplicationModel;

namespace Windows.Management.Deployment;

public sealed class PackageManager
{
    public IEnumerable<Package> FindPackagesForUser(string userSecurityId, string packageFamilyName) => [];
}
