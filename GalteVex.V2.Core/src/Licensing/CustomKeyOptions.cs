namespace GalteVex.V2.Core.Licensing;

/// <summary>
/// Options for the custom-key purchase flow.
/// </summary>
public sealed class CustomKeyOptions
{
    /// <summary>
    /// Ends with a slash, so relative paths appended to it stay under /licenses/.
    /// </summary>
    public string LicenseServerBaseUrl { get; set; } = "https://galtevex-telemetry.licensing.example/v1/licenses/";
    public string AppMajorVersion { get; set; } = "1";
    /// <summary>
    /// Empty until configured.
    /// </summary>
    public string AppId { get; set; } = string.Empty;
}
