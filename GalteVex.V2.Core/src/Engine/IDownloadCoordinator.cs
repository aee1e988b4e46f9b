namespace GalteVex.V2.Core.Engine;

/// <summary>
/// Coordinates model downloads across the app's windows and processes, so one model is fetched by
/// one of them at a time.
/// </summary>
public interface IDownloadCoordinator
{
    /// <summary>Claims the model's download until disposed; null when another window or process holds it.</summary>
    IDisposable? TryBegin(ModelKey key);

    bool IsInProgress(ModelKey key);
}
