namespace GalteVex.V2.Labs;

/// <summary>Reports which feature page the user is on.</summary>
public interface IFeatureUsageTelemetry
{
    void NavigateTo(string pageId);
}
