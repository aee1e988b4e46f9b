namespace GalteVex.V2.AppServer.Client;

/// <summary>
/// Thread-safe holder of the last *terminal* sync failure, exposed so the App Server page
/// can show which kind of cause broke roaming (see <see cref="AppServerErrorInfo"/>).
/// <c>Changed</c> only fires on a genuine transition, so UI marshaling isn't spammed by
/// failures that resolve on the same call's retry.
/// </summary>
public sealed class AppServerSyncStatus : IAppServerSyncStatus
{
    private readonly object _gate = new();
    private AppServerErrorInfo? _lastError;

    public AppServerErrorInfo? LastError
    {
        get { lock (_gate) return _lastError; }
    }

    public event EventHandler? Changed;

    public void Report(AppServerErrorInfo? error)
    {
        lock (_gate)
        {
            // Equals compares by value only if AppServerErrorInfo defines equality; repeated
            // identical reports then raise no event. Reporting null while already null is also a
            // no-op.
            if (Equals(_lastError, error)) return;
            _lastError = error;
        }
        // Raised outside the lock so handlers that marshal to the UI thread or read LastError
        // cannot deadlock on the gate.
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
