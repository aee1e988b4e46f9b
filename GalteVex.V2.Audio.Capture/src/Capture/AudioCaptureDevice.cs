namespace GalteVex.V2.Audio.Capture;

/// <summary>A capture device a backend offers; <paramref name="Id"/> is what the backend's Create takes.</summary>
public sealed record AudioCaptureDevice(string Id, string Name, AudioInputKind Kind);
