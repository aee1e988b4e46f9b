/*
 * Binds a Store context to an owner window handle so Store UI from a desktop app can attach to
 * that window.
 */
using Windows.Services.Store;
using WinRT.Interop;

namespace GalteVex.V2.Licensing.Windows;

public static class WindowsStoreInteropHelper
{
    public static void Initialize(StoreContext context, IntPtr hwnd)
    {
        if (context is null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        // A zero handle returns without error and leaves the context unbound, unlike a null
        // context.
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        InitializeWithWindow.Initialize(context, hwnd);
    }
}
