namespace CalriLio.Abstractions.Admin;

/// <summary>
/// The alerts this hub's federation state produces right now, plus the read time.
/// </summary>
/// <param name="Alerts">The derived alerts; empty when nothing needs operator attention.</param>
/// <param name="Count">Alert count.</param>
/// <param name="ReadAtUtc">The <c>now</c> the sweep ran at.</param>
public sealed record FederationAlertsResponseDto(
    IReadOnlyList<FederationAlertDto> Alerts,
    int Count,
    DateTimeOffset ReadAtUtc);
