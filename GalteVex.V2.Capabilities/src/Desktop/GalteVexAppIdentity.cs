namespace GalteVex.V2.Capabilities.UI.Desktop;

/// <summary>The app this process is, as the host registers it.</summary>
public sealed record GalteVexAppIdentity(string AppId);
