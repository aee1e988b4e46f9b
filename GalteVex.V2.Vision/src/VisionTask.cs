/*
 * Names the three vision jobs that catalog entries and model sources are grouped by.
 */
namespace GalteVex.V2.Vision;

public enum VisionTask
{
    Detect,
    Face,
    BackgroundRemoval,
}
