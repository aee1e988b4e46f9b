namespace GalteVex.V2.Core.Settings;

/// <summary>
/// Per-app key/value settings. Values are JSON-serialisable objects.
/// </summary>
public interface IAppSettingsStore
{
    IEnumerable<string> Keys { get; }

    event EventHandler<AppSettingChangedEventArgs>? Changed;

    /// <summary>The stored value, or <paramref name="defaultValue"/> when the key is absent or does not read as <typeparamref name="T"/>.</summary>
    T? Get<T>(string key, T? defaultValue = default);

    bool Contains(string key);

    Task SetAsync<T>(string key, T value, CancellationToken ct = default);

    Task RemoveAsync(string key, CancellationToken ct = default);
}
