using System.Globalization;
using System.Resources;

namespace GalteVex.V2.Training.Resources;

/// <summary>
/// Training-specific localized strings.
/// </summary>
public static class TrainingStrings
{
    /// <summary>
    /// The base name must match the embedded .resources manifest name, or every lookup throws
    /// MissingManifestResourceException when it runs.
    /// </summary>
    private static readonly ResourceManager s_resourceManager =
        new("GalteVex.V2.Training.Resources.TrainingStrings", typeof(TrainingStrings).Assembly);

    /// <summary>
    /// Exposed so callers can pass it to lookups along with Culture.
    /// </summary>
    public static ResourceManager ResourceManager => s_resourceManager;

    /// <summary>
    /// Culture used for lookups. Defaults to null so each lookup follows the
    /// current UI culture (CultureInfo.CurrentUICulture).
    /// </summary>
    public static CultureInfo? Culture { get; set; }
}
