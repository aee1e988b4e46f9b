/*
 * Stands in for registration when it is switched off. Every query property reports nothing, and
 * events never fire. Every request completes at once with a failure value rather than throwing,
 * except the two URL builders, which throw InvalidOperationException. Every failure that carries
 * an error code uses the same "registration-disabled" code. The class holds no state.
 */
using GalteVex.V2.Core.Licensing;

namespace GalteVex.V2.Registration;

/// <summary>
/// Registration turned off: nothing bootstraps, nothing is sent, every request reports failure.
/// </summary>
public sealed class NoopRegistrationService : IRegistrationService
{
    /// <summary>
    /// This is the shared error code for every result type below that carries one.
    /// </summary>
    private const string Disabled = "registration-disabled";

    /// <summary>
    /// NotStarted with a null token shows that no bootstrap has run, and none will, since
    /// BootstrapIfNeededAsync does nothing.
    /// </summary>
    public BootstrapState State => BootstrapState.NotStarted;
    public RegistrationToken? CurrentToken => null;
    public bool EmailRebindDetected => false;
    public FreeProEligibility? FreeProEligibility => null;
    public FreeProStatus? FreeProStatus => null;
    public DisplayNameStatus? DisplayNameStatus => null;

    /// <summary>
    /// The empty accessors discard subscriptions, so handlers are never stored or invoked and
    /// subscribers are not kept referenced.
    /// </summary>
    public event EventHandler? StateChanged { add { } remove { } }
    public event EventHandler? Changed { add { } remove { } }

    public void AcknowledgeEmailRebind() { }
    public Task BootstrapIfNeededAsync(CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>
    /// These two are the only members that throw; every other request returns a failure value.
    /// </summary>
    public Task<string> BuildRegisterUrlAsync(LicenseTier reportedTier, CancellationToken ct = default)
        => throw new InvalidOperationException("Registration is disabled.");
    public Task<string> BuildManageUrlAsync(LicenseTier reportedTier, CancellationToken ct = default)
        => throw new InvalidOperationException("Registration is disabled.");

    /// <summary>
    /// RegistrationPoller ignores this result, so with this service each poll round does nothing.
    /// </summary>
    public Task<RegistrationSyncResult> SyncStatusAsync(LicenseTier reportedTier, CancellationToken ct = default)
        => Task.FromResult(new RegistrationSyncResult(false, null, Disabled));
    public Task<bool> RequestReclaimOtpAsync(string email, CancellationToken ct = default) => Task.FromResult(false);
    public Task<bool> ConfirmReclaimAsync(string email, string otp, CancellationToken ct = default) => Task.FromResult(false);
    public Task<bool> RequestSigningOtpAsync(string email, CancellationToken ct = default) => Task.FromResult(false);
    public Task<SigningVerificationReceipt?> VerifySigningOtpAsync(string email, string otp, CancellationToken ct = default)
        => Task.FromResult<SigningVerificationReceipt?>(null);
    public Task<SigningVerificationLookup?> LookupSigningVerificationAsync(string referenceId, CancellationToken ct = default)
        => Task.FromResult<SigningVerificationLookup?>(null);
    public Task<bool> UnsubscribeAsync(CancellationToken ct = default) => Task.FromResult(false);
    public Task<ResendConfirmationResult> ResendConfirmationEmailAsync(CancellationToken ct = default)
        => Task.FromResult(new ResendConfirmationResult(false, false, Disabled));
    public Task<bool> RevokeFreeProAsync(CancellationToken ct = default) => Task.FromResult(false);
    public Task<bool> SubscribeAsync(CancellationToken ct = default) => Task.FromResult(false);
    public Task<DeleteMyDataResult> DeleteMyDataAsync(CancellationToken ct = default)
        => Task.FromResult(new DeleteMyDataResult(false, Disabled));
    public Task<FreeProEligibility?> CheckFreeProEligibilityAsync(CancellationToken ct = default)
        => Task.FromResult<FreeProEligibility?>(null);
    /// <summary>
    /// The failure result is built by FileBackedRegistrationService.FreeProErrorResult with the
    /// disabled code.
    /// </summary>
    public Task<FreeProRequestResult> RequestFreeProAsync(string category, string organisation, string justification, CancellationToken ct = default)
        => Task.FromResult(FileBackedRegistrationService.FreeProErrorResult(Disabled));
    public Task<FreeProStatus?> RefreshFreeProStatusAsync(CancellationToken ct = default)
        => Task.FromResult<FreeProStatus?>(null);
    public Task<CertificateClaimResult> ClaimCertificateAsync(string groupId, string groupTitle, CancellationToken ct = default)
        => Task.FromResult(new CertificateClaimResult(false, null, null, Disabled));
    /// <summary>
    /// List queries return empty arrays rather than null, so callers can enumerate them without a
    /// null check.
    /// </summary>
    public Task<IReadOnlyList<EarnedCertificate>> ListCertificatesAsync(CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<EarnedCertificate>>(Array.Empty<EarnedCertificate>());
    public Task<DisplayNameResult> RequestDisplayNameAsync(string requestedName, CancellationToken ct = default)
        => Task.FromResult(new DisplayNameResult(false, "error", Disabled));
    public Task<DisplayNameStatus?> RefreshDisplayNameStatusAsync(CancellationToken ct = default)
        => Task.FromResult<DisplayNameStatus?>(null);
    public Task<IReadOnlyList<PublishedName>> ListPublishedNamesAsync(CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<PublishedName>>(Array.Empty<PublishedName>());
}
