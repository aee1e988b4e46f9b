namespace GalteVex.V2.Academy
{
    /// <summary>
    /// Catalog-backed app identity for one Go-able Academy app (Training Center catalog entry).
    /// </summary>
    /// <param name="ContentAppId">The app's user-facing identity.</param>
    /// <param name="DisplayName">User-visible app name.</param>
    /// <param name="AppUseId">
    /// The app's UUID for Artifact Management / EAC Use Entitlement.
    /// </param>
    /// <param name="CatalogAppId">
    /// The app's reverse-DNS bundle ID used by AIS /v2/artifact-management/.
    /// </param>
    public sealed record AcademyAppInfo(
        string ContentAppId,
        string DisplayName,
        string AppUseId,
        string CatalogAppId);
}
