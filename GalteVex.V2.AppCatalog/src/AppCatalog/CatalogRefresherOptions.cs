namespace GalteVex.V2.AppCatalog;

public sealed class CatalogRefresherOptions
{
    public string AppId { get; init; } = string.Empty;
    /// <summary>Origin serving <c>/v1/catalog/{appId}</c> (the telemetry origin).</summary>
    public string? BaseUrl { get; init; }
    /// <summary>Public Labs catalog; not fetched when unset.</summary>
    public string? LabsCatalogUrl { get; init; }
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(10);
}
