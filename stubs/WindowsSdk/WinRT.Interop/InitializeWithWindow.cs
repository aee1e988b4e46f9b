// Stand-in for WinRT.Interop.InitializeWithWindow: there is no Store dialog to parent, so nothing to do.
namespace WinRT.Interop;

public static class InitializeWithWindow
{
    public static void Initialize(object target, IntPtr hwnd) { }
}
