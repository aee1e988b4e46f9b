using CalriLio.Abstractions;

namespace CalriLio.Sdk.Consent;

/// <summary>
/// Describes one consent request that is awaiting a decision,
/// together with the identifier of that request.
/// </summary>
public sealed record PendingConsent(string RequestId, ConsentRequest Request);
