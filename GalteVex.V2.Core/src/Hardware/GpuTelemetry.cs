namespace GalteVex.V2.Core.Hardware;

/// <summary>One GPU sample: temperature in degrees Celsius (null when unknown) and whether the
/// GPU reports thermal or power throttling.</summary>
public sealed record GpuTelemetry(int? TempC, bool Throttling);
