using System.Text.Json;
using GalteVex.V2.Core.Settings;

namespace GalteVex.V2.Library
{
    /// <summary>
    /// Persists the local pin set as one JSON string array in the app's settings store.
    /// </summary>
    public sealed class SettingsBackedPinStore : ILibraryPinStore
    {
        private readonly IAppSettingsStore _settings;
        private readonly string _key;

        public SettingsBackedPinStore(IAppSettingsStore settings, string key)
        {
            _settings = settings;
            _key = key;
        }

        public Task<IReadOnlyList<string>> LoadAsync(CancellationToken ct = default)
        {
            var raw = _settings.Get<string>(_key);
            if (string.IsNullOrWhiteSpace(raw)) return Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
            try
            {
                List<string>? ids = JsonSerializer.Deserialize<List<string>>(raw);
                // Empty entries and a JSON null decode to an empty list; the stored order is kept.
                return Task.FromResult<IReadOnlyList<string>>(ids?.Where(s => !string.IsNullOrEmpty(s)).ToList() ?? new List<string>());
            }
            catch
            {
                // A corrupt value must not cost the user their whole tray.
                return Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
            }
        }

        public Task SaveAsync(IReadOnlyList<string> orderedIds, CancellationToken ct = default)
            => _settings.SetAsync(_key, JsonSerializer.Serialize(orderedIds), ct);
    }
}
