/*
 * Tracks per-thread nesting of Begin scopes so that IsActuating reports whether the current thread
 * is inside any of them.
 */
namespace GalteVex.V2.AppUse.Desktop;

public static class AppUseActuationScope
{
    [ThreadStatic]
    private static int _depth;

    public static bool IsActuating => _depth > 0;

    public static IDisposable Begin()
    {
        _depth++;
        return Pop.Instance;
    }

    private sealed class Pop : IDisposable
    {
        public static readonly Pop Instance = new Pop();

        public void Dispose()
        {
            // Guards against extra disposals driving the count below zero.
            if (_depth > 0)
            {
                _depth--;
            }
        }
    }
}
