using System.Collections.Generic;

namespace GalteVex.V2.Core.Policy;

/// <summary>
/// Client definition of organization scope policy contract.
/// </summary>
/// <remarks>
/// The sharing fields are nullable so orgs can be provisioned with
/// only the sharing-relevant ones.
/// </remarks>
public sealed record OrgClientPolicy(
    string OrgId,
    string OrgName,
    string DefaultTier,
    string MemberTier,
    string GovernanceMode,
    string Region,
    IReadOnlyList<string> AllowedProviders,
    bool MultiOrg,
    string? SharingMode = null,
    bool? SharingAllowAutoInvites = null,
    string? SharingMaxRole = null,
    int? SharingInviteMaxHours = null,
    IReadOnlyList<string>? SharingAllowedRelays = null,
    bool? SharingAllowCalls = null);
