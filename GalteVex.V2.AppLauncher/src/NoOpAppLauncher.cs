using System.Threading;
using System.Threading.Tasks;

namespace GalteVex.V2.AppLauncher
{
    /// <summary>
    /// Answers false from both operations with already-completed tasks, never looking at the
    /// descriptor or token, so null input and cancellation change nothing.
    /// </summary>
    public sealed class NoOpAppLauncher : IAppLauncher
    {
        public Task<bool> IsInstalledAsync(
            AppLaunchDescriptor descriptor,
            CancellationToken ct = default)
        {
            return Task.FromResult(false);
        }

        public Task<bool> TryLaunchAsync(
            AppLaunchDescriptor descriptor,
            CancellationToken ct = default)
        {
            return Task.FromResult(false);
        }
    }
}
