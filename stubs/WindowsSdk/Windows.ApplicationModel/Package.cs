// Stand-in for the WinRT Windows.ApplicationModel.Package (an installed package); none exist here.
namespace Windows.ApplicationModel;

public sealed class Package
{
    private Package() { }
}
