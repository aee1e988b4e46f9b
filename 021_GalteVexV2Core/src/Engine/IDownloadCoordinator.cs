namespace GalteVex.V2.Core.Engine;

/// <summary>
/// Coordinates model downloads across the app's windows and processes.
/// </summary>
public interface IDownloadCoordinator
{
}
