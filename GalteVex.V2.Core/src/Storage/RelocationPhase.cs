namespace GalteVex.V2.Core.Storage;

/// <summary>Phase of a <see cref="PendingRelocation"/>.</summary>
public enum RelocationPhase
{
    /// <summary>Files are being copied; the pointer still names the old root.</summary>
    Copying,

    /// <summary>The pointer names the new root; this process still runs on the old one until restart.</summary>
    AwaitingRestart,
}
