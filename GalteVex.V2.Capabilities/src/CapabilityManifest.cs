namespace GalteVex.V2.Capabilities;

/// <summary>
/// What an installed app offers (metadata only): its identity, the capability ids its providers
/// serve, and the executable that starts it.
/// </summary>
public sealed record CapabilityManifest(
    string AppId,
    string AppName,
    string AppVersion,
    IReadOnlyList<string> Capabilities,
    string? Executable);
