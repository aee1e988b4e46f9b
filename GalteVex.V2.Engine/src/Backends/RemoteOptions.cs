namespace GalteVex.V2.Engine.Backends;

/// <summary>
/// The hosted (cloud mode) engine: its address, region and the identity sent with each call.
/// </summary>
public sealed class RemoteOptions
{
    public string BaseUrl { get; init; } = "";
    public string? Region { get; init; }
    public string? BearerToken { get; init; }
    public string? AppId { get; init; }
    public string? InstallId { get; init; }
    public string? MachineId { get; init; }
}
