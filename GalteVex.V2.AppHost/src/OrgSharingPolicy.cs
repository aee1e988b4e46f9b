using GalteVex.V2.Core.Policy;

namespace GalteVex.V2.AppHost;

/// <summary>
/// v3.20 — the signed-in org's <b>sharing enforcement</b> + default baseline, from
/// the already-cached default-org policy bundle (the same one
/// <see cref="OrgPolicyModelPolicy"/> reads — no new fetch):
/// <list type="bullet">
///   <item><description><b>Restrictions</b>: an
///   explicit <c>sharing_mode</c> of <c>disabled</c> denies sharing, and an
///   allowed-relays list the resolved relay is absent from (once the list is
///   non-empty) denies <see cref="EnsureRelayAllowed"/>, both with
///   <see cref="SharingPolicyRestrictedException"/>.</description></item>
///   <item><description><b>Constraints</b>: <see cref="Constraints"/>
///   exposes the user-side defaults — auto-invites allowed, vouch allowed (any
///   <c>sharing_max_role</c> other than <c>viewer</c>), invite max hours, calls
///   allowed. Missing values = permissive.</description></item>
/// </list>
/// No default-org policy cached (signed out / free user / fetch never succeeded) =
/// the permissive <see cref="SharingPolicyConstraints.Permissive"/> singleton and
/// no enforcement — this is workplace governance, never IAP gating.
/// </summary>
public sealed class OrgSharingPolicy : ISharingPolicy
{
    private readonly IOrgPolicyClient _policy;

    public OrgSharingPolicy(IOrgPolicyClient policy) => _policy = policy;

    public void EnsureSharingAllowed()
    {
        var p = _policy.CurrentPolicy;
        // The check is case-insensitive, and only the exact value "disabled" denies sharing. A
        // null policy or null mode allows it.
        if (string.Equals(p?.SharingMode, "disabled", StringComparison.OrdinalIgnoreCase))
            throw new SharingPolicyRestrictedException(
                "Your organization's policy has disabled peer-to-peer sharing.");
    }

    public void EnsureRelayAllowed(string relayUrl)
    {
        // A disabled mode takes precedence over any relay list.
        EnsureSharingAllowed();
        var allowed = _policy.CurrentPolicy?.SharingAllowedRelays;
        if (allowed is null || allowed.Count == 0) return; // no allowlist = all allowed
        // Prefix match, trailing-slash-insensitive: a resolved URL may extend its listed base.
        var candidate = Normalize(relayUrl);
        foreach (var a in allowed)
        {
            var listed = Normalize(a);
            if (string.Equals(candidate, listed, StringComparison.OrdinalIgnoreCase)
                || candidate.StartsWith(listed + "/", StringComparison.OrdinalIgnoreCase)
                || candidate.StartsWith(listed + "?", StringComparison.OrdinalIgnoreCase)) return;
        }
        throw new SharingPolicyRestrictedException(
            "Your organization's policy does not allow this sharing relay.");
    }

    /// <inheritdoc />
    public SharingPolicyConstraints Constraints
    {
        get
        {
            var p = _policy.CurrentPolicy;
            // No cached policy returns the shared permissive instance.
            if (p is null) return SharingPolicyConstraints.Permissive;
            var allowInvites = p.SharingAllowAutoInvites ?? true;
            var canVouch = !string.Equals(p.SharingMaxRole, "viewer", StringComparison.OrdinalIgnoreCase);
            // Zero, negative or missing hours mean no cap. For example, 24 becomes a one-day
            // TimeSpan.
            var maxHours = p.SharingInviteMaxHours is > 0 ? TimeSpan.FromHours(p.SharingInviteMaxHours.Value) : (TimeSpan?)null;
            var allowCalls = p.SharingAllowCalls ?? true;
            return new SharingPolicyConstraints(allowInvites, canVouch, maxHours, allowCalls);
        }
    }

    private static string Normalize(string url) => url.Trim().TrimEnd('/');
}
