namespace GalteVex.V2.UI.Desktop.FileAssociation;

/// <summary>
/// Info about the owner instance that already registered this app. Plain immutable record (equality, no behavior).
/// </summary>
/// <param name="Pid">OS process id of the owner instance.</param>
/// <param name="PipeName">Named-pipe name the owner is listening on.</param>
/// <param name="FilePath">File path reported by the owner instance.</param>
public sealed record InstanceInfo(int Pid, string PipeName, string FilePath);
