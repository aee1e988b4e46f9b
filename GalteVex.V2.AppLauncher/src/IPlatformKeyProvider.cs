/*
 * Exposes one read-only string, Current, and defines no behavior itself.
 */
namespace GalteVex.V2.AppLauncher
{
    public interface IPlatformKeyProvider
    {
        string Current { get; }
    }
}
