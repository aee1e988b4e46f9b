namespace GalteVex.V2.AppServer.Client;

/// <summary>
/// The admin-pasted connection details for App.Server: where it is, and
/// the API key that authenticates the calling application. Both are
/// application-level configuration — they identify the *app* to the
/// server and are never tied to a user. The base URL is plain settings;
/// the API key is stored encrypted (see <c>ApiKeySettingsKey</c>).
/// </summary>
public interface IAppServerConnection
{
    /// <summary>
    /// Current base URL e.g. "https://appserver.example".
    /// Empty string when not configured (the common, solo-user case).
    /// </summary>
    string BaseUrl { get; }

    /// <summary>
    /// Current app API key, decrypted, or empty when not configured.
    /// Never persisted in plain text or pushed to the server.
    /// </summary>
    string ApiKey { get; }

    /// <summary>
    /// Persist a new base URL and notify <see cref="Changed"/>. Pass
    /// empty to disconnect.
    /// </summary>
    Task SetBaseUrlAsync(string baseUrl);

    /// <summary>
    /// Persist the app API key (encrypted) and notify
    /// <see cref="Changed"/>. Pass empty to clear.
    /// </summary>
    Task SetApiKeyAsync(string apiKey);

    /// <summary>
    /// Raised when either the base URL or the API key changes.
    /// Subscribers (the user-token provider, the history service) use
    /// this to tear down in-flight connections and rebind to the new
    /// server.
    /// </summary>
    event EventHandler? Changed;
}
