using GalteVex.V2.Core.Licensing;
namespace GalteVex.V2.Registration;

/// <summary>
/// Host-app boundary for the optional free-Pro registration program. Drives the
/// bootstrap + sync lifecycle, surfaces the host's current handshake token
/// (install_id + signed user_id token, once Ready), and lets the host trigger
/// fresh OTP / register / manage flows.
/// </summary>
public interface IRegistrationService
{
	/// <summary>Current bootstrap lifecycle position.</summary>
	BootstrapState State { get; }

	/// <summary>
	/// Fires whenever <see cref="State"/> transitions. Subscriber should
	/// re-read <see cref="State"/> + <see cref="CurrentToken"/> on receipt.
	/// </summary>
	event EventHandler? StateChanged;

	/// <summary>
	/// The current handshake token. Null until bootstrap reaches <see cref="BootstrapState.Ready"/>.
	/// </summary>
	RegistrationToken? CurrentToken { get; }

	/// <summary>
	/// Fires whenever the in-memory <see cref="CurrentToken"/> changes.
	/// Subscribers can re-read <see cref="CurrentToken"/> on each event without polling.
	/// </summary>
	event EventHandler? Changed;

	/// <summary>
	/// True when the most recent sync response carried a different email than
	/// the previously cached state — i.e. someone submitted a new email at the
	/// register page using this install's install_id + machine_id, rebinding
	/// those identifiers to the new email.
	///
	/// Subscribers can show a one-shot notice in the UI when this flips to true.
	/// Cleared externally via <see cref="AcknowledgeEmailRebind"/>.
	/// </summary>
	bool EmailRebindDetected { get; }

	/// <summary>
	/// Hint the host that the user has dismissed the rebind notice — clears
	/// <see cref="EmailRebindDetected"/> until the next rebind event.
	/// </summary>
	void AcknowledgeEmailRebind();

	/// <summary>
	/// If cache is missing, expired, or install_id rotated, runs the bootstrap
	/// call. No-op once already <see cref="BootstrapState.Ready"/>.
	/// </summary>
	Task BootstrapIfNeededAsync(CancellationToken ct = default);

	/// <summary>
	/// The current <see cref="LicenseTier"/> is passed so the server can
	/// take the reported license tier into account for this install.
	/// </summary>
	Task<string> BuildRegisterUrlAsync(LicenseTier reportedTier, CancellationToken ct = default);

	/// <summary>Like <see cref="BuildRegisterUrlAsync"/> but for the manage flow.</summary>
	Task<string> BuildManageUrlAsync(LicenseTier reportedTier, CancellationToken ct = default);

	/// <summary>
	/// Current registration state. The result contains a freshly-signed
	/// handshake token that replaces <see cref="CurrentToken"/>.
	/// </summary>
	Task<RegistrationSyncResult> SyncStatusAsync(LicenseTier reportedTier, CancellationToken ct = default);

	/// <summary>
	/// Step 1 of the ownership-challenge flow: ask the server to send an
	/// OTP to the owner's email. Returns true if the request was accepted.
	/// </summary>
	Task<bool> RequestReclaimOtpAsync(string email, CancellationToken ct = default);

	/// <summary>
	/// Step 2: submit the OTP. Returns true when the server accepted it.
	/// </summary>
	Task<bool> ConfirmReclaimAsync(string email, string otp, CancellationToken ct = default);

	/// <summary>
	/// Step 1 of the signing-verification flow: requests an OTP be emailed
	/// to <paramref name="email"/>.
	/// </summary>
	Task<bool> RequestSigningOtpAsync(string email, CancellationToken ct = default);

	/// <summary>
	/// Step 2: verify the OTP and record a signing event. Returns a
	/// <see cref="SigningVerificationReceipt"/>, or null on failure.
	/// </summary>
	Task<SigningVerificationReceipt?> VerifySigningOtpAsync(string email, string otp, CancellationToken ct = default);

	/// <summary>
	/// Look-up of a signing reference-ID. Returns null when no result is available.
	/// </summary>
	Task<SigningVerificationLookup?> LookupSigningVerificationAsync(string referenceId, CancellationToken ct = default);

	/// <summary>
	/// End-user unsubscribe action. Returns true on success.
	/// </summary>
	Task<bool> UnsubscribeAsync(CancellationToken ct = default);

	/// <summary>
	/// Re-sends the license confirmation email for the current registration.
	/// The result distinguishes success, "nothing to resend" and a failed request.
	///</summary>
	Task<ResendConfirmationResult> ResendConfirmationEmailAsync(CancellationToken ct = default);

	/// <summary>
	/// Revokes this install's free-Pro registration.
	/// </summary>
	Task<bool> RevokeFreeProAsync(CancellationToken ct = default);

	/// <summary>
	/// Counterpart to UnsubscribeAsync. Returns true on success.
	/// </summary>
	Task<bool> SubscribeAsync(CancellationToken ct = default);

	/// <summary>
	/// Deletes all user data associated with this install.
	/// </summary>
	Task<DeleteMyDataResult> DeleteMyDataAsync(CancellationToken ct = default);

	/// <summary>
	/// Free-Professional program sub-API:
	///
	///   1. <see cref="CheckFreeProEligibilityAsync"/>  — eligibility pre-flight.
	///   2. <see cref="RequestFreeProAsync"/>            — submits a request and
	///      returns a <see cref="FreeProRequestResult"/>.
	///   3. <see cref="RefreshFreeProStatusAsync"/>      — refreshes and returns
	///      the resulting <see cref="FreeProStatus"/>.
	///</summary>
	FreeProEligibility? FreeProEligibility { get; }
	/// <summary>
	/// Last value from the free-Pro calls, or null when nothing has been read yet.
	/// </summary>
	FreeProStatus? FreeProStatus { get; }

	/// <summary>
	/// Eligibility pre-flight; its result is also exposed through FreeProEligibility.
	/// </summary>
	Task<FreeProEligibility> CheckFreeProEligibilityAsync(CancellationToken ct = default);
	/// <summary>
	/// All three fields go to the server as free text; what is accepted is shown only in the
	/// returned FreeProRequestResult.
	/// </summary>
	Task<FreeProRequestResult> RequestFreeProAsync(string category, string organisation, string justification, CancellationToken ct = default);
	/// <summary>
	/// Returns the new status, which is also exposed through FreeProStatus.
	/// </summary>
	Task<FreeProStatus> RefreshFreeProStatusAsync(CancellationToken ct = default);

	/// <summary>
	/// Earned-certificates sub-API. Claims one earned certificate for the
	/// current user.
	/// </summary>
	Task<CertificateClaimResult> ClaimCertificateAsync(
		string groupId,
		string groupTitle,
		CancellationToken ct = default);

	/// <summary>Returns every certificate earned by the current user.</summary>
	Task<IReadOnlyList<EarnedCertificate>> ListCertificatesAsync(CancellationToken ct = default);

	/// <summary>
	/// Submit a custom public display name for moderation.
	/// </summary>
	Task<DisplayNameResult> RequestDisplayNameAsync(string requestedName, CancellationToken ct = default);

	/// <summary>
	/// Current moderation state for this user. Null until
	/// <see cref="RefreshDisplayNameStatusAsync"/> has run at least once.
	/// </summary>
	DisplayNameStatus? DisplayNameStatus { get; }

	/// <summary>Triggers a fresh status read; cached status is replaced.</summary>
	Task<DisplayNameStatus> RefreshDisplayNameStatusAsync(CancellationToken ct = default);

	/// <summary>Lists the published public display names.</summary>
	Task<IReadOnlyList<PublishedName>> ListPublishedNamesAsync(CancellationToken ct = default);

}
