namespace GalteVex.V2.Core.Licensing;

/// <summary>
/// Esito del flow "inserisci chiave" (US-008, TD-05-a). NON tocca il servizio
/// .server.licensing.* (deciso fra TS e la sync manuale a fine maratona).
/// </summary>
public sealed record EnterKeyOutcome(bool Success, string? Error);
