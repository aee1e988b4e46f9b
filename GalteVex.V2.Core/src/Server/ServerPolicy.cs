namespace GalteVex.V2.Core.Server;

/// <summary>
/// What an AI Server says about itself: name, governance mode ("open", "federated"...),
/// certificate fingerprint and version.
/// </summary>
public sealed record ServerPolicy(string ServerName, string GovernanceMode, string Fingerprint, string Version);
