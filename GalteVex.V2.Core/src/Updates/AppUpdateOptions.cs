namespace GalteVex.V2.Core.Updates;

public sealed class AppUpdateOptions
{
    /// <summary>When false, the app does not check for updates at start.</summary>
    public bool Enabled { get; set; } = true;
}
