using GalteVex.V2.Core.Engine;

namespace GalteVex.V2.Vision;

/// <summary>
/// The curated free vision model keys — mirrors <see cref="VisionCatalog.Seed"/> entries with
/// <c>Tier == LicenseTier.Free</c>, for use with <c>IFreeModelPolicy</c>.
/// </summary>
public static class VisionFreeDefaults
{
    /// <summary>
    /// Kept by hand in step with the Free entries of VisionCatalog.Seed; a model added there as
    /// Free stays gated until it is also listed here.
    /// </summary>
    public static readonly IReadOnlyList<ModelKey> FreeModels =
    [
        new ModelKey(VisionCatalog.PythonVisionRuntime, "yolo11n", "default"),
        new ModelKey(VisionCatalog.PythonFaceRuntime, "buffalo_l", "default"),
        new ModelKey(VisionCatalog.PythonBgRemoveRuntime, "birefnet", "default"),
    ];
}
