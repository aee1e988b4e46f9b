/*
 * Declares two asynchronous operations on a launch descriptor, an installation check and a launch
 * attempt, each answering with a bool.
 */
using System.Threading;
using System.Threading.Tasks;

namespace GalteVex.V2.AppLauncher
{
    public interface IAppLauncher
    {
        Task<bool> IsInstalledAsync(
            AppLaunchDescriptor descriptor,
            CancellationToken ct = default);

        Task<bool> TryLaunchAsync(
            AppLaunchDescriptor descriptor,
            CancellationToken ct = default);
    }
}
