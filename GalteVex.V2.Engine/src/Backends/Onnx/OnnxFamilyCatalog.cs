using System.Text.Json;
using System.Text.Json.Serialization;
using GalteVex.V2.Core.Storage;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Engine.Backends.Onnx;

/// <summary>
/// ONNX model families. The seed ships embedded at
/// Assets/onnx-families.json; a persisted overlay in the SharedStorage Registry
/// wins over seed entries of the same family id. A requested variant id is checked against the
/// family's variant list and falls back to an EP match.
/// </summary>
public sealed class OnnxFamilyCatalog
{
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    private readonly ISharedStorage _storage;
    private readonly ILogger<OnnxFamilyCatalog>? _log;
    private IReadOnlyList<OnnxFamily>? _families;
    private readonly object _gate = new();

    public OnnxFamilyCatalog(ISharedStorage storage, ILogger<OnnxFamilyCatalog>? log = null)
    {
        _storage = storage;
        _log = log;
    }

    /// <summary>All families, seed then registry overlay (overlay wins on id).</summary>
    public IReadOnlyList<OnnxFamily> Families
    {
        // The lock makes concurrent first reads build the list once; Invalidate takes the same
        // lock so a reset cannot interleave with a load.
        get { lock (_gate) return _families ??= Load(); }
    }

    /// <summary>Forget the cached list; reloaded on next access (e.g. after an overlay refresh).</summary>
    public void Invalidate()
    {
        lock (_gate) _families = null;
    }

    public OnnxFamily? GetFamily(string familyId)
        => Families.FirstOrDefault(f => string.Equals(f.Id, familyId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Resolve a requested variant id within a family: an exact variant-id
    /// match wins; otherwise an EP match falls back to that variant; false when neither matches.
    /// </summary>
    public bool TryResolve(string familyId, string variantId, string fallbackEp, out OnnxFamily family, out OnnxVariant variant)
    {
        // GetFamily may return null; the null check that follows covers it before any use.
        family = GetFamily(familyId)!;
        variant = null!;
        if (family == null)
        {
            return false;
        }

        var byId = family.Variants.FirstOrDefault(v => string.Equals(v.Id, variantId, StringComparison.OrdinalIgnoreCase));
        if (byId != null)
        {
            variant = byId;
            return true;
        }

        // The first variant in list order whose EP matches is chosen, so order within the family's
        // list decides ties.
        var byEp = family.Variants.FirstOrDefault(v => string.Equals(v.Ep, fallbackEp, StringComparison.OrdinalIgnoreCase));
        if (byEp != null)
        {
            variant = byEp;
            return true;
        }

        return false;
    }

    private IReadOnlyList<OnnxFamily> Load()
    {
        var map = new Dictionary<string, OnnxFamily>(StringComparer.OrdinalIgnoreCase);

        // Embedded seed.
        try
        {
            // A missing resource yields null rather than throwing, so the catalog then holds only
            // overlay families, or none at all.
            using var stream = typeof(OnnxFamilyCatalog).Assembly.GetManifestResourceStream("GalteVex.V2.Engine.Assets.onnx-families.json");
            if (stream != null)
            {
                var seed = JsonSerializer.Deserialize<CatalogFile>(stream, JsonOpts);
                if (seed?.Families != null)
                {
                    foreach (var f in seed.Families)
                    {
                        // Entries without an id are dropped, since they could never be found by
                        // GetFamily.
                        if (!string.IsNullOrEmpty(f.Id))
                        {
                            map[f.Id] = f;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "Failed to read embedded onnx-families seed");
        }

        // Registry overlay (wins).
        try
        {
            // Ensure is called so the registry folder exists before the path is built; if it
            // throws, the overlay is skipped but the seed still loads.
            var overlayPath = Path.Combine(_storage.Ensure(_storage.Registry), "onnx-families.overlay.json");
            if (File.Exists(overlayPath))
            {
                var overlay = JsonSerializer.Deserialize<CatalogFile>(File.ReadAllText(overlayPath), JsonOpts);
                if (overlay?.Families != null)
                {
                    foreach (var f in overlay.Families)
                    {
                        if (!string.IsNullOrEmpty(f.Id))
                        {
                            // Same key as the seed, so an overlay family replaces the whole seed
                            // entry, variants included, rather than merging into it.
                            map[f.Id] = f;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Logged only at debug level, so a malformed overlay silently leaves the seed list in
            // effect.
            _log?.LogDebug(ex, "onnx-families overlay read skipped");
        }

        // Values order follows dictionary insertion, so seed families come first, and an overlaid
        // family keeps its seed position.
        return map.Values.ToList();
    }

    private sealed class CatalogFile
    {
        [JsonPropertyName("families")]
        public List<OnnxFamily>? Families { get; set; }
    }
}

public sealed class OnnxFamily
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("repoId")]
    public string RepoId { get; set; } = "";

    /// <summary>
    /// The template defaults to "{0}", which passes the input through unchanged when a family sets
    /// none.
    /// </summary>
    [JsonPropertyName("chatTemplate")]
    public string ChatTemplate { get; set; } = "{0}";

    [JsonPropertyName("variants")]
    public List<OnnxVariant> Variants { get; set; } = new();
}
