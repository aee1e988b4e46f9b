namespace GalteVex.V2.AppUse.Desktop;

/// <summary>
/// Identifies the parent process for the local AI.
/// </summary>
public sealed record LocalCallerInfo(LocalCallerKind Kind, int ProcessId, string Description);
