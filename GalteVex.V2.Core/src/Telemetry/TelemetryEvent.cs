namespace GalteVex.V2.Core.Telemetry;

/// <summary>
/// One usage event as spooled to disk before it is sent.
/// </summary>
public sealed record TelemetryEvent
{
    public string Event { get; init; } = string.Empty;
    public DateTime Timestamp { get; init; }
    public TelemetryApp App { get; init; } = new();
    public TelemetryPlatform Platform { get; init; } = new();
    public string Install { get; init; } = string.Empty;
    public string Session { get; init; } = string.Empty;
    public string Locale { get; init; } = string.Empty;
    public IReadOnlyDictionary<string, object?> Data { get; init; } = new Dictionary<string, object?>();
}
