using System.Text.Json;
using GalteVex.V2.Core.Storage;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Home.Promotions;

/// <summary>
/// Keeps the dismissed promo ids in <c>promo-dismissals.json</c> under the shared user-data folder,
/// so a dismissed banner stays away across restarts. Ids compare case-insensitively.
/// </summary>
public sealed class JsonPromoDismissalStore : IPromoDismissalStore
{
    private readonly string _path;
    private readonly ILogger<JsonPromoDismissalStore>? _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private HashSet<string>? _ids;

    public JsonPromoDismissalStore(ISharedStorage storage, ILogger<JsonPromoDismissalStore>? logger = null)
    {
        _path = Path.Combine(storage.UserData, "promo-dismissals.json");
        _logger = logger;
    }

    public bool IsDismissed(string promoId) => Load().Contains(promoId);

    public async Task DismissAsync(string promoId, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!Load().Add(promoId)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            await File.WriteAllTextAsync(_path, JsonSerializer.Serialize(_ids), ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    private HashSet<string> Load()
    {
        if (_ids is not null) return _ids;
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(_path))
                ids.UnionWith(JsonSerializer.Deserialize<string[]>(File.ReadAllText(_path)) ?? []);
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            // An unreadable file counts as no dismissals; the next dismissal rewrites it.
            _logger?.LogWarning(ex, "Ignoring unreadable {File}", _path);
        }
        return _ids = ids;
    }
}
