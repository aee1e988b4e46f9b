namespace GalteVex.V2.Core.Hardware;

/// <summary>
/// Holds the newest GPU sample; producers call <see cref="Update"/>, readers poll
/// <see cref="Latest"/> or listen to <see cref="Changed"/>.
/// </summary>
public interface IGpuTelemetrySink
{
    /// <summary>The newest sample, or null before any.</summary>
    GpuTelemetry? Latest { get; }

    event EventHandler Changed;

    void Update(GpuTelemetry telemetry);
}
