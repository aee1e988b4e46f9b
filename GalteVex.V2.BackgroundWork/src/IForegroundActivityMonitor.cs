namespace GalteVex.V2.BackgroundWork;

public interface IForegroundActivityMonitor
{
    bool IsUserActive { get; }
}
