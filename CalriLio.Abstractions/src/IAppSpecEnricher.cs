namespace CalriLio.Abstractions;

/// <summary>
/// Produces a semantic overlay for one app's surfaces. Implementations must never mutate a
/// surface description or its manifest; they only return a separate enrichment value.
/// </summary>
public interface IAppSpecEnricher
{
    /// <summary>
    /// Whether <see cref="RefreshAsync(CancellationToken)"/> can currently produce an enrichment.
    /// </summary>
    bool CanGenerate { get; }
    /// <summary>
    /// Whether generation should run automatically when configured and available.
    /// </summary>
    bool AutoEnrich { get; }
    /// <summary>
    /// Updates whether automatic enrichment is enabled for this app.
    /// </summary>
    void SetAutoEnrich(bool value);

    /// <summary>
    /// Raised when the effective enrichment, availability, or AI configuration has changed.
    /// </summary>
    event EventHandler? Changed;

    /// <summary>
    /// Runs best-effort enrichment and persists the result only when it is valid.
    /// </summary>
    Task RefreshAsync(CancellationToken ct = default);
}

/// <summary>
/// Persistence owned by adapter settings; stores a device-local raw enrichment JSON value.
/// </summary>
public interface IAppSpecEnrichmentStore
{
    /// <summary>
    /// Loads the optional semantic enrichment JSON for the current app.
    /// </summary>
    AppSpecEnrichment Load();
    /// <summary>
    /// Stores the optional semantic enrichment JSON for the current app.
    /// </summary>
    void Save(AppSpecEnrichment enrichment);
}
