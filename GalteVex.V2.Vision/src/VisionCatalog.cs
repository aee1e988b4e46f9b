/*
 * Defines the fixed list of curated vision models, each tied to a runtime id, license tier, task
 * and approximate size, and derives each task's default model from that list. The defaults are not
 * stored separately; they are looked up from the order of the list.
 */
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Licensing;

namespace GalteVex.V2.Vision;

/// <summary>Curated vision catalog: detection, faces, background removal.</summary>
public static class VisionCatalog
{
    /// <summary>
    /// These runtime ids are both the first part of each ModelKey and the entry's provider id, and
    /// VisionFreeDefaults and the switches in VisionModelCatalogSource match on them, so renaming
    /// one changes all of those places.
    /// </summary>
    public const string PythonVisionRuntime = "python-vision";
    public const string PythonFaceRuntime = "python-face";
    public const string PythonBgRemoveRuntime = "python-bgremove";

    public static IReadOnlyList<VisionModelCatalogEntry> Seed { get; } =
    [
        new VisionModelCatalogEntry(new ModelKey(PythonVisionRuntime, "yolo11n", "default"),
            "YOLO11n — local, fast", PythonVisionRuntime, LicenseTier.Free, VisionTask.Detect, true, 6_000_000),
        new VisionModelCatalogEntry(new ModelKey(PythonVisionRuntime, "yolo11l", "default"),
            "YOLO11l — local, accurate", PythonVisionRuntime, LicenseTier.ProMonthly, VisionTask.Detect, true, 50_000_000),
        new VisionModelCatalogEntry(new ModelKey(PythonFaceRuntime, "buffalo_l", "default"),
            "InsightFace buffalo_l — local faces", PythonFaceRuntime, LicenseTier.Free, VisionTask.Face, true, 330_000_000),
        new VisionModelCatalogEntry(new ModelKey(PythonBgRemoveRuntime, "birefnet", "default"),
            "BiRefNet — local background removal", PythonBgRemoveRuntime, LicenseTier.Free, VisionTask.BackgroundRemoval, true, 1_000_000_000)
    ];

    /// <summary>
    /// Defaults depend on the order of Seed. For Detect, yolo11n (Free) comes before yolo11l
    /// (ProMonthly), so the default detector is the free one. First throws
    /// InvalidOperationException if no entry has the task.
    /// </summary>
    public static VisionModelCatalogEntry DefaultDetector => Seed.First(e => e.Task == VisionTask.Detect);
    public static VisionModelCatalogEntry DefaultFaceModel => Seed.First(e => e.Task == VisionTask.Face);
    public static VisionModelCatalogEntry DefaultBackgroundModel => Seed.First(e => e.Task == VisionTask.BackgroundRemoval);
}
