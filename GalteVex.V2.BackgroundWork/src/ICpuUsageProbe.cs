namespace GalteVex.V2.BackgroundWork;

public interface ICpuUsageProbe
{
    /// <summary>System-wide CPU use as a fraction (0–1), or null when no reading is available.</summary>
    double? SampleSystemUsage();
}
