// Stand-in for SukiUI's CreateToast extension.
namespace SukiUI.Toasts;

public static class SukiToastManagerExtensions
{
    public static SukiToastBuilder CreateToast(this ISukiToastManager manager) => new(manager);
}
