namespace GalteVex.V2.Core.Engine;

/// <summary>
/// One progress report of a download or install. A log-only report carries just
/// <see cref="LogLine"/> and no byte counts.
/// </summary>
public sealed class DownloadProgress
{
    public ModelKey? Model { get; set; }
    /// <summary>Free text such as "downloading" or "ready".</summary>
    public string Phase { get; set; } = string.Empty;
    public string? CurrentFile { get; set; }
    public long BytesReceived { get; set; }
    /// <summary>Null when the size is not known.</summary>
    public long? TotalBytes { get; set; }
    public double BytesPerSecond { get; set; }
    public TimeSpan? EstimatedTimeRemaining { get; set; }
    public string? LogLine { get; set; }
    public bool IsLogOnly { get; set; }
}
