/*
 * Holds the server base URL and API key in memory, seeded from the settings store under the
 * option-supplied keys, with the option defaults used when a stored value is blank. Each setter
 * normalizes its input, returns early when nothing changed, writes or removes the key when a store
 * exists, then raises Changed.
 */
using System;
using System.Threading.Tasks;
using GalteVex.V2.Core.Settings;

namespace GalteVex.V2.AppServer.Client;

/// <summary>Settings-backed js-app-server connection (ConnectionInit v2.0.3 §2.2): machine scope so
/// every process on the install shares it; managed MSIX-MachineGPO wins over user/default per
/// Settings_Integration_v1.0.0 §3. Editing either property persists through <see cref="IAppSettingsStore"/>
/// and raises <see cref="IAppServerConnection.Changed"/>.</summary>
public sealed class AppServerConnection : IAppServerConnection
{
    private readonly IAppSettingsStore? _settings;
    private readonly string _baseUrlKey;
    private readonly string _apiKeyKey;
    private string? _baseUrl;
    private string? _apiKey;

    public AppServerConnection(IAppSettingsStore? settings, V2AppServerClientOptions options)
    {
        _settings = settings;
        _baseUrlKey = options.BaseUrlSettingsKey;
        _apiKeyKey = options.ApiKeySettingsKey;
        _baseUrl = settings?.Get<string?>(_baseUrlKey);
        _apiKey = settings?.Get<string?>(_apiKeyKey);
        // A whitespace-only stored value also falls back to the option default.
        if (string.IsNullOrWhiteSpace(_baseUrl)) _baseUrl = options.InitialBaseUrl;
        if (string.IsNullOrWhiteSpace(_apiKey)) _apiKey = options.InitialApiKey;
    }

    public string? BaseUrl => _baseUrl;

    public string? ApiKey => _apiKey;

    public event EventHandler? Changed;

    public async Task SetBaseUrlAsync(string? baseUrl)
    {
        baseUrl = string.IsNullOrWhiteSpace(baseUrl) ? null : baseUrl.Trim().TrimEnd('/') + "/";
        // Comparing after normalization means a repeated equivalent value neither persists nor
        // raises Changed.
        if (string.Equals(_baseUrl, baseUrl, StringComparison.Ordinal)) return;
        _baseUrl = baseUrl;
        if (_settings is not null)
        {
            // Removing the key, not storing null, lets the next construction fall back to
            // InitialBaseUrl.
            if (baseUrl is null) await _settings.RemoveAsync(_baseUrlKey);
            else await _settings.SetAsync(_baseUrlKey, baseUrl);
        }
        // Raised even without a store, since the in-memory value has changed.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task SetApiKeyAsync(string? apiKey)
    {
        apiKey = string.IsNullOrWhiteSpace(apiKey) ? null : apiKey.Trim();
        if (string.Equals(_apiKey, apiKey, StringComparison.Ordinal)) return;
        _apiKey = apiKey;
        if (_settings is not null)
        {
            if (apiKey is null) await _settings.RemoveAsync(_apiKeyKey);
            else await _settings.SetAsync(_apiKeyKey, apiKey);
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
