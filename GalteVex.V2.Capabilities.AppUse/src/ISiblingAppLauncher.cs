namespace GalteVex.V2.Capabilities.AppUse;

/// <summary>Starts an installed sibling app.</summary>
public interface ISiblingAppLauncher
{
    /// <summary>False when the app could not be started.</summary>
    bool TryLaunch(string executable);
}
