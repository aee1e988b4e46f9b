using System;
using System.Runtime.InteropServices;
using System.Text;

namespace GalteVex.V2.Core.Platform;

/// <summary>
/// Best-effort resolution of an Apple App Group shared-container path by group identifier,
/// done via a direct objc runtime P/Invoke. No long-lived native object is retained.
/// Returns <c>null</c> off macOS or on any runtime failure.
/// </summary>
public static class AppleAppGroup
{
    private const string Libobjc = "/usr/lib/libobjc.A.dylib";

    [DllImport(Libobjc, EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass([MarshalAs(UnmanagedType.LPStr)] string name);

    [DllImport(Libobjc, EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName([MarshalAs(UnmanagedType.LPStr)] string name);

    [DllImport(Libobjc, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend(nint receiver, nint selector);

    [DllImport(Libobjc, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend(nint receiver, nint selector, nint arg1);

    /// <summary>
    /// Resolves the App-Group shared-container path for <paramref name="groupId"/>, or
    /// <c>null</c> when it cannot be resolved (non-macOS platform, unregistered group, or a
    /// runtime failure inside the autorelease pool).
    /// </summary>
    public static string? ResolveContainerPath(string groupId)
    {
        if (string.IsNullOrEmpty(groupId))
        {
            return null;
        }

        if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return null;
        }

        // Stays zero until the pool is created, so the finally block drains only a pool that
        // exists.
        var pool = IntPtr.Zero;
        try
        {
            // Wrap the chain in an autorelease pool and drain it after the managed
            // string has been copied out.
            pool = objc_msgSend(objc_msgSend(objc_getClass("NSAutoreleasePool"), Sel("alloc")), Sel("init"));

            // A zero result here or below means the runtime call failed, and the method gives up
            // with null instead of sending messages to a null receiver.
            var fileManager = objc_msgSend(objc_getClass("NSFileManager"), Sel("defaultManager"));
            if (fileManager == IntPtr.Zero)
            {
                return null;
            }

            var nsString = CreateNSString(groupId);
            if (nsString == IntPtr.Zero)
            {
                return null;
            }

            var container = objc_msgSend(
                fileManager, Sel("containerURLForSecurityApplicationGroupIdentifier:"), nsString);
            if (container == IntPtr.Zero)
            {
                return null;
            }

            var path = objc_msgSend(container, Sel("path"));
            if (path == IntPtr.Zero)
            {
                return null;
            }

            // The UTF-8 pointer belongs to the autoreleased string, so it is copied into a managed
            // string here, before the finally block drains the pool.
            var utf8 = objc_msgSend(path, Sel("UTF8String"));
            return utf8 == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(utf8);
        }
        catch
        {
            // Any exception from the native calls or marshalling is turned into null, as the type
            // contract promises.
            return null;
        }
        finally
        {
            if (pool != IntPtr.Zero)
            {
                objc_msgSend(pool, Sel("drain"));
            }
        }
    }

    private static nint CreateNSString(string value)
    {
        var nsStringClass = objc_getClass("NSString");
        if (nsStringClass == IntPtr.Zero)
        {
            return IntPtr.Zero;
        }

        // The explicit trailing zero terminates the C string that stringWithUTF8String: reads. The
        // method copies the bytes, so the buffer can be freed right after the call.
        var utf8 = Encoding.UTF8.GetBytes(value + "\0");
        var buffer = Marshal.AllocHGlobal(utf8.Length);
        try
        {
            Marshal.Copy(utf8, 0, buffer, utf8.Length);
            return objc_msgSend(nsStringClass, Sel("stringWithUTF8String:"), buffer);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static nint Sel(string name) => sel_registerName(name);
}
