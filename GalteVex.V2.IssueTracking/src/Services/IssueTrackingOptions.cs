/*
 * Mutable settings with defaults for the service base address and application id.
 */
namespace GalteVex.V2.IssueTracking.Services;

public sealed class IssueTrackingOptions
{
    public string BaseUrl { get; set; } = "https://registration.vendor.example";
    public string AppId { get; set; } = "ai-translate";
}
