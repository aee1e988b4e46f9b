namespace GalteVex.V2.Core.Vision;

/// <summary>One thing found in an image: its label, confidence (0–1) and box in pixels.</summary>
public sealed record VisionDetection(string Label, float Confidence, float X, float Y, float Width, float Height);
