namespace GalteVex.V2.Core.Telemetry;

/// <summary>
/// Adds attribution parameters to outbound links.
/// </summary>
public interface ITrackingLinkDecorator
{
    string Decorate(string url, string surface, string? campaignId = null);
}
