namespace GalteVex.V2.Registration;

/// <summary>One tier the worker recorded for this install (<c>history_summary</c>).</summary>
public sealed record RegistrationHistoryEntry(string Tier, DateTimeOffset RecordedUtc);
