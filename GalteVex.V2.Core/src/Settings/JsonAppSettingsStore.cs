using System.Text.Json;
using GalteVex.V2.Core.Storage;

namespace GalteVex.V2.Core.Settings;

/// <summary>
/// <see cref="IAppSettingsStore"/> kept in one JSON object per app at
/// <c>{Root}/settings/{appId}.json</c>. Every change rewrites the file through a temp file.
/// </summary>
public sealed class JsonAppSettingsStore : IAppSettingsStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _path;
    private readonly Dictionary<string, JsonElement> _values;
    private readonly object _sync = new();
    private readonly SemaphoreSlim _writeGate = new(1, 1);

    public JsonAppSettingsStore(ISharedStorage storage, string appId)
    {
        if (string.IsNullOrWhiteSpace(appId)) throw new ArgumentException("appId required", nameof(appId));
        _path = Path.Combine(storage.Ensure(Path.Combine(storage.Root, "settings")), appId + ".json");
        _values = Load(_path);
    }

    public event EventHandler<AppSettingChangedEventArgs>? Changed;

    public IEnumerable<string> Keys
    {
        get { lock (_sync) return _values.Keys.ToArray(); }
    }

    public bool Contains(string key)
    {
        lock (_sync) return _values.ContainsKey(key);
    }

    public T? Get<T>(string key, T? defaultValue = default)
    {
        JsonElement element;
        lock (_sync)
        {
            if (!_values.TryGetValue(key, out element)) return defaultValue;
        }
        try
        {
            return element.Deserialize<T>(Json);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException)
        {
            // A value of another shape (e.g. a number read as a string) reads as the default.
            return defaultValue;
        }
    }

    public async Task SetAsync<T>(string key, T value, CancellationToken ct = default)
    {
        // The runtime type is serialised, so a value passed as object keeps its members.
        var element = JsonSerializer.SerializeToElement(value, value?.GetType() ?? typeof(T), Json);
        lock (_sync)
        {
            if (_values.TryGetValue(key, out var old) && old.GetRawText() == element.GetRawText()) return;
            _values[key] = element;
        }
        await SaveAsync(ct).ConfigureAwait(false);
        Changed?.Invoke(this, new AppSettingChangedEventArgs(key));
    }

    public async Task RemoveAsync(string key, CancellationToken ct = default)
    {
        lock (_sync)
        {
            if (!_values.Remove(key)) return;
        }
        await SaveAsync(ct).ConfigureAwait(false);
        Changed?.Invoke(this, new AppSettingChangedEventArgs(key));
    }

    private async Task SaveAsync(CancellationToken ct)
    {
        await _writeGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The snapshot is taken inside the gate, so the last write always carries the newest values.
            byte[] bytes;
            lock (_sync) bytes = JsonSerializer.SerializeToUtf8Bytes(_values, Json);
            var tmp = _path + "." + Environment.ProcessId + ".tmp";
            await File.WriteAllBytesAsync(tmp, bytes, ct).ConfigureAwait(false);
            File.Move(tmp, _path, overwrite: true);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    private static Dictionary<string, JsonElement> Load(string path)
    {
        try
        {
            if (File.Exists(path)
                && JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllBytes(path), Json) is { } stored)
            {
                return new Dictionary<string, JsonElement>(stored, StringComparer.Ordinal);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable file starts empty; it is replaced on the first write.
        }
        return new Dictionary<string, JsonElement>(StringComparer.Ordinal);
    }
}
