namespace GalteVex.V2.Vision;

using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Licensing;

/// <summary>
/// One entry in a <see cref="VisionModelCatalog"/>: a loadable model (its
/// <see cref="ModelKey"/>), the provider that owns it, the minimum
/// license tier required to use it, its <see cref="VisionTask"/> category, and its footprint.
/// </summary>
/// <param name="Key">The key the model is loaded under.</param>
/// <param name="DisplayName">Human-readable name shown in model pickers.</param>
/// <param name="ProviderId">Id of the provider that serves this model.</param>
/// <param name="RequiredTier">The minimum <see cref="LicenseTier"/> needed to use this model.</param>
/// <param name="Task">The vision task category (detect / face / background-removal / …).</param>
/// <param name="RequiresDownload">
/// <see langword="true"/> when the weights have to be downloaded before use.
/// </param>
/// <param name="ApproxBytes">
/// Approximate footprint of the weights in bytes, or <see langword="null"/> when unknown.
/// </param>
public sealed record VisionModelCatalogEntry(
    ModelKey            Key,
    string              DisplayName,
    string              ProviderId,
    LicenseTier         RequiredTier,
    VisionTask          Task,
    bool                RequiresDownload,
    long?               ApproxBytes)
{
    /// <summary>
    /// Gets the modality string for this entry, derived from <see cref="Task"/>:
    /// <c>vision:&lt;category&gt;</c> for known tasks, otherwise <c>vision</c>.
    /// </summary>
    /// <example>
    /// An entry whose task is <see cref="VisionTask.Face"/> yields
    /// <c>Modality == "vision:face"</c>.
    /// </example>
    public string Modality => Task switch
    {
        VisionTask.Detect         => "vision:detect",
        VisionTask.Face           => "vision:face",
        VisionTask.BackgroundRemoval => "vision:bgremove",
        _                         => "vision",
    };
}
