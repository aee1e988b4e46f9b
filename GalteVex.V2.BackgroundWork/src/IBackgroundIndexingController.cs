namespace GalteVex.V2.BackgroundWork;

public interface IBackgroundIndexingController
{
    /// <summary>False when background analysis is turned off; Low work then waits.</summary>
    bool Enabled { get; }
}
