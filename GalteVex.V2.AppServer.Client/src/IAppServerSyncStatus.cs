namespace GalteVex.V2.AppServer.Client;

/// <summary>
/// Read-only view of the most recent App.Server sync outcome. Written by
/// the background syncers (history, settings) when a pass succeeds
/// (clears) or fails (records the error). A reader — e.g. the admin-audit
/// browser's startup check — consults it so a failing login is surfaced as
/// a concrete error instead of appearing to hang. The history and settings
/// syncers share one instance per process.
/// </summary>
public interface IAppServerSyncStatus
{
    /// <summary>
    /// The error from the latest sync pass, or null when it currently
    /// succeeds (or hasn't run yet). Classified for sign-in-retry UI.
    /// </summary>
    AppServerErrorInfo? LastError { get; }

    /// <summary>Raised whenever <see cref="LastError"/> changes.</summary>
    event EventHandler? Changed;
}
