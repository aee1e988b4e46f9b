namespace GalteVex.V2.AppServer.Client;

/// <summary>
/// Configuration for <see cref="AppServerClientServiceCollectionExtensions.AddV2AppServerClient"/>.
/// Settings keys are configurable so unit tests can use a temp storage
/// directory; defaults match what a real desktop app would use.
/// </summary>
public sealed class V2AppServerClientOptions
{
    /// <summary>
    /// Application id sent on every request (gates which server
    /// settings the client receives). E.g. "translator", "agent".
    /// </summary>
    public required string AppId { get; init; }

    /// <summary>
    /// Settings key for the base URL. Default
    /// <c>appserver.baseUrl</c>. Lives in <see cref="ISettingsStore"/>
    /// (plain JSON) — a base URL is not a secret.
    /// </summary>
    public string BaseUrlSettingsKey { get; init; } = "appserver.baseUrl";

    /// <summary>
    /// Settings key under which the connection API key is stored.
    /// Default <c>appserver.apiKey</c>. The binding layer stores it
    /// <i>encrypted</i> (AES-GCM via <c>ICredentialStore</c>) in this
    /// same plain settings bag, so it stays local to this machine and
    /// off the shared settings blob that gets pushed to the server.
    /// </summary>
    public string ApiKeySettingsKey { get; init; } = "appserver.apiKey";

    /// <summary>
    /// Optional initial base URL to seed into settings on first launch
    /// (e.g. when shipping a build that targets a known staging server).
    /// </summary>
    public string? InitialBaseUrl { get; init; }

    /// <summary>
    /// Optional initial API key to seed into settings on first launch.
    /// Seeded encrypted (same scheme as <c>IAppServerConnection.SetApiKeyAsync</c>).
    /// </summary>
    public string? InitialApiKey { get; init; }
}
