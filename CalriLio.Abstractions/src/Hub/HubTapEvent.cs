namespace CalriLio.Abstractions.Hub;

/// <summary>
/// One <see cref="AppUseTapEvent"/> wrapped with its hub <see cref="Sequence"/>, the instance
/// and app that pushed it, and optionally the owning tenant.
/// </summary>
public sealed record HubTapEvent(
    long Sequence,
    DateTimeOffset At,
    string InstanceId,
    string AppId,
    string AppName,
    AppUseTapEvent Event,
    string? OwnerTenantId = null);

/// <summary>
/// One tool-name ACL on an instance: a grant naming the largest
/// <see cref="ToolRiskLevel"/> for tools matching the pattern.
/// </summary>
/// <param name="TenantId">The tenant the grant applies to.</param>
/// <param name="ToolNamePattern">Glob over the tool's qualified name.</param>
/// <param name="MaxLevel">Highest risk level the tenant may exercise under this rule.</param>
public sealed record InstanceToolAcl(
    string TenantId,
    string ToolNamePattern,
    ToolRiskLevel MaxLevel);
