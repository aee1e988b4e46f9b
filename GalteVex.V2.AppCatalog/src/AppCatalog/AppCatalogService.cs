using System.Text.Json;
using GalteVex.V2.Core.Storage;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.AppCatalog;

/// <summary>
/// Reads the catalog overlays the refresher wrote under <see cref="ISharedStorage.Registry"/>: this
/// app's overlay first, then the public Labs catalog. Entries are merged by id (first wins); a
/// missing or unreadable file contributes nothing, so with no overlay the catalog is empty.
/// </summary>
public sealed class AppCatalogService : IAppCatalogService
{
    private const string LabsFileName = "app-catalog.labs.json";
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    private readonly ISharedStorage _storage;
    private readonly string _appId;
    private readonly string? _homePreamble;
    private readonly ILogger<AppCatalogService>? _logger;

    public AppCatalogService(ISharedStorage storage, string appId, string? homePreamble = null, ILogger<AppCatalogService>? logger = null)
    {
        _storage = storage;
        _appId = appId;
        _homePreamble = homePreamble;
        _logger = logger;
    }

    /// <summary>File name of the per-app overlay under the registry folder.</summary>
    public static string GetOverlayFileName(string appId) => $"app-catalog.{appId}.json";

    public async Task<AppCatalog> LoadAsync(CancellationToken ct = default)
    {
        var groups = new List<AppCatalogGroup>();
        var promotions = new List<AppCatalogPromotion>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenPromos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in new[] { GetOverlayFileName(_appId), LabsFileName })
        {
            var path = Path.Combine(_storage.Registry, name);
            if (!File.Exists(path)) continue;
            AppCatalog? file;
            try
            {
                await using var stream = File.OpenRead(path);
                file = await JsonSerializer.DeserializeAsync<AppCatalog>(stream, JsonOpts, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                _logger?.LogWarning(ex, "Ignoring unreadable catalog overlay {File}", name);
                continue;
            }
            foreach (var group in file?.Groups ?? [])
            {
                var items = (group.Items ?? []).Where(e => !string.IsNullOrWhiteSpace(e.Id) && seen.Add(e.Id)).ToList();
                if (items.Count > 0) groups.Add(group with { Items = items });
            }
            promotions.AddRange((file?.Promotions ?? []).Where(p => !string.IsNullOrWhiteSpace(p.Id) && seenPromos.Add(p.Id)));
        }
        return new AppCatalog { Groups = groups, Promotions = promotions, Preamble = _homePreamble };
    }
}
