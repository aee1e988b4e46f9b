namespace GalteVex.V2.Core.Engine;

/// <summary>
/// One runtime (engine or provider) that serves models.
/// </summary>
public sealed class RuntimeDescriptor
{
    public string Id { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public bool IsLocal { get; init; }
    public bool RequiresPython { get; init; }
    public bool IsAvailable { get; init; }
    public string? Description { get; init; }
}
