/*
 * Reads the license tier from the organization policy held by an IOrgPolicyClient and passes that
 * client's change notifications on through its own Changed event. Dispose unhooks that relay.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GalteVex.V2.Core.Policy;

namespace GalteVex.V2.Core.Licensing;

public sealed class OrgLicenseService : ILicenseService, IDisposable
{
    private readonly IOrgPolicyClient _policy;
    /// <summary>
    /// Kept in a field so Dispose can unsubscribe this same delegate instance.
    /// </summary>
    private readonly EventHandler _policyChanged;

    public OrgLicenseService(IOrgPolicyClient policy)
    {
        _policy = policy;
        _policyChanged = (_, _) => Changed?.Invoke(this, EventArgs.Empty);
        _policy.Changed += _policyChanged;
    }

    public LicenseTier Tier
    {
        get
        {
            var policy = _policy.CurrentPolicy;
            // Member tier wins over default tier, so MemberTier null with DefaultTier "enterprise"
            // gives Enterprise; no policy or unknown text gives Free.
            return policy is null ? LicenseTier.Free : (LicenseTierMapper.Map(policy.MemberTier ?? policy.DefaultTier) ?? LicenseTier.Free);
        }
    }

    /// <summary>
    /// Every non-Free tier grants every feature; featureId is ignored.
    /// </summary>
    public Task<bool> HasFeatureAsync(string featureId, CancellationToken ct = default)
        => Task.FromResult(Tier != LicenseTier.Free);

    public event EventHandler? Changed;

    public void Dispose()
    {
        _policy.Changed -= _policyChanged;
    }
}
