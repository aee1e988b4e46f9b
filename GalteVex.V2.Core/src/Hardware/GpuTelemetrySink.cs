using System;

namespace GalteVex.V2.Core.Hardware;

/// <summary>
/// In-memory holder of the newest <see cref="GpuTelemetry"/>. Each call to
/// <see cref="Update"/> stores the sample in <see cref="Latest"/> and raises
/// <see cref="Changed"/>.
/// </summary>
public sealed class GpuTelemetrySink : IGpuTelemetrySink
{
    private GpuTelemetry _latest;

    /// <summary>The newest <see cref="GpuTelemetry"/> seen, or null before any sample.</summary>
    public GpuTelemetry Latest => _latest;

    public event EventHandler Changed;

    public void Update(GpuTelemetry telemetry)
    {
        _latest = telemetry;
        // Listeners get no payload and must read Latest, so the field is set before the event is
        // raised; a null sample is stored and announced too.
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
