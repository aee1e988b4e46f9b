using System;

namespace GalteVex.V2.Core.Policy;

/// <summary>
/// Client-side sharing policy constraint DTO.
/// </summary>
public sealed record SharingPolicyConstraints(
    bool AutoInvitesAllowed,
    bool EditorInvitesAllowed,
    TimeSpan? MaxInviteValidity,
    bool CallsAllowed = true)
{
    /// <summary>
    /// Default permissive instance — equivalent to an org with no
    /// sharing-specific policy.
    /// </summary>
    public static readonly SharingPolicyConstraints Permissive =
        new(AutoInvitesAllowed: true,
            EditorInvitesAllowed: true,
            MaxInviteValidity: null,
            CallsAllowed: true);
}
