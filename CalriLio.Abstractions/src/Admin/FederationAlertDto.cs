namespace CalriLio.Abstractions.Admin;

/// <summary>
/// One operator-facing signal derived from this hub's federation state. Produced on
/// demand (never stored).
/// </summary>
/// <param name="Kind">
/// The alert kind, an open vocabulary such as <c>PolicyDrift</c>,
/// <c>PolicyPullStale</c> or <c>PullFailing</c>.
/// </param>
/// <param name="PeerHubId">The counterparty the alert is about.</param>
/// <param name="At">When the underlying fact was recorded.</param>
/// <param name="Detail">Operator-readable reason/context.</param>
public sealed record FederationAlertDto(
    string Kind,
    string PeerHubId,
    DateTimeOffset At,
    string Detail);
