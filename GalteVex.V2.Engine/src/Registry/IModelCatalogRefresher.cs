namespace GalteVex.V2.Engine.Registry;

/// <summary>
/// Public seam for asking the catalog refresher to run a Pass 2 crawl —
/// fetching detail pages for newly-discovered models across the model
/// hubs — once on demand, in addition to the background refresh cycle.
/// App hosts (the AI Doctor desktop app, mainly) call
/// <see cref="RefreshAsync"/> at app-startup time so models added since
/// the last background crawl appear immediately, without the user needing
/// to wait out a timer or restart a process.
/// </summary>
public interface IModelCatalogRefresher
{
    /// <summary>
    /// Run one Pass 2 cycle right now. Cancellable via <paramref name="ct"/>;
    /// any in-flight HTTP is abandoned cleanly. <paramref name="progress"/>
    /// receives human-readable status messages (one per provider's progress
    /// and a final summary) so an app-startup splash can show meaningful
    /// copy without re-running the parsing logic.
    ///
    /// Returns a structured result so the caller can decide what to display
    /// and whether to retry, never throws for soft per-provider failures.
    /// </summary>
    Task<CatalogRefreshResult> RefreshAsync(
        IProgress<string>? progress = null,
        CancellationToken ct = default,
        bool force = false);
}
