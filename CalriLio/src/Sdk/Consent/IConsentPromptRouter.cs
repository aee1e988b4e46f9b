using CalriLio.Abstractions;

namespace CalriLio.Sdk.Consent;

/// <summary>
/// Routes consent prompts from requesters to whoever polls and answers them.
/// </summary>
public interface IConsentPromptRouter
{
    Task<ConsentDecision> RequestAsync(ConsentRequest req, CancellationToken ct);

    /// <summary>
    /// Begin routing consent requests through this router.
    /// Callers should call <see cref="Unsubscribe"/> when done.
    /// </summary>
    void Subscribe();

    /// <summary>
    /// Stop routing consent requests through this router.
    /// </summary>
    void Unsubscribe();

    /// <summary>True after <see cref="Subscribe"/> succeeds and until
    /// <see cref="Unsubscribe"/> is called.</summary>
    bool IsSubscribed { get; }

    /// <summary>
    /// Returns null when no request is pending within the timeout.
    /// </summary>
    Task<PendingConsent?> PollAsync(TimeSpan timeout, CancellationToken ct);

    /// <summary>
    /// Returns false when no pending request has the given id.
    /// </summary>
    bool Respond(string requestId, ConsentDecision decision);
}
