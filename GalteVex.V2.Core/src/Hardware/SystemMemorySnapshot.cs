namespace GalteVex.V2.Core.Hardware;

/// <summary>Physical memory in bytes at one moment.</summary>
public sealed record SystemMemorySnapshot(long TotalBytes, long AvailableBytes);
