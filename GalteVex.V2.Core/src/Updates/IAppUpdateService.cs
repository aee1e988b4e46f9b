namespace GalteVex.V2.Core.Updates;

/// <summary>
/// Checks for and installs updates of the app package.
/// </summary>
public interface IAppUpdateService
{
    /// <summary>Gives the service the main window's native handle, read when a dialog is parented.</summary>
    void SetHwndProvider(Func<nint> provider);

    /// <summary>Never throws for a missing store: reports <see cref="AppUpdateCheckResult.None"/>.</summary>
    Task<AppUpdateCheckResult> CheckForUpdatesAsync(CancellationToken ct = default);

    /// <summary>Reports progress from 0 to 1; returns true when the install completed.</summary>
    Task<bool> DownloadAndInstallAsync(IProgress<double>? progress = null, CancellationToken ct = default);
}
