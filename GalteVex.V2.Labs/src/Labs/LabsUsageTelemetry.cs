using GalteVex.V2.Core.Telemetry;

namespace GalteVex.V2.Labs;

/// <summary>
/// Sends a "labs.page_view" event, tagged with the Labs build, each time the active page changes.
/// The telemetry client applies the user's consent.
/// </summary>
public sealed class LabsUsageTelemetry(ITelemetryClient telemetry, LabsReleaseOptions options) : IFeatureUsageTelemetry
{
    private string? _currentPage;

    public void NavigateTo(string pageId)
    {
        // The same page reported twice in a row is one visit.
        if (string.IsNullOrEmpty(pageId) || Interlocked.Exchange(ref _currentPage, pageId) == pageId)
            return;
        _ = SendAsync(pageId);
    }

    private async Task SendAsync(string pageId)
    {
        try
        {
            await telemetry.TrackAsync("labs.page_view", new Dictionary<string, object?>
            {
                ["page_id"] = pageId,
                ["app_id"] = options.AppId,
                ["build_id"] = options.BuildId,
            }).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Usage statistics never interrupt navigation.
        }
    }
}
