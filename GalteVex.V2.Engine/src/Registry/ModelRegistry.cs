using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Storage;

namespace GalteVex.V2.Engine.Registry;

public sealed class ModelRegistry
{
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new ModelKeyConverter() },
    };

    private readonly ISharedStorage _storage;
    private readonly List<RuntimeDescriptor> _runtimes = new();
    private readonly List<ModelDescriptor> _models = new();
    private readonly List<ModelDescriptor> _seedModels = new();
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _loaded;
    private readonly HashSet<string> _discoveredRuntimes = new(StringComparer.OrdinalIgnoreCase);

    public ModelRegistry(ISharedStorage storage) => _storage = storage;

    public IReadOnlyList<RuntimeDescriptor> Runtimes => _runtimes;
    public IReadOnlyList<ModelDescriptor> Models => _models;

    /// <summary>
    /// Catalog metadata baked into the app at build time, by key. Lets
    /// callers fall back to the seed's curated GgufRepo/GgufFile
    /// when the overlay copy is thin.
    /// </summary>
    public ModelDescriptor? SeedModel(ModelKey key)
        => _seedModels.FirstOrDefault(m => m.Key == key);

    /// <summary>Runtime ids that came from a persisted discovery pass.</summary>
    public IReadOnlyCollection<string> DiscoveredRuntimes => _discoveredRuntimes;

    public async Task LoadAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Loading happens once per instance; later calls return the cached state even if
            // models.json has changed since.
            if (_loaded) return;

            _runtimes.Clear();
            _models.Clear();
            _seedModels.Clear();
            _discoveredRuntimes.Clear();

            // Read persisted discovery first so the seed merge knows which
            // runtimes have already been discovered and must not be reverted
            // by seed entries.
            RegistryFile? user = null;
            var userPath = Path.Combine(_storage.Ensure(_storage.Registry), "models.json");
            if (File.Exists(userPath))
            {
                await using var fs = File.OpenRead(userPath);
                // A discovered-runtime id read here blocks seed entries with that runtime in the
                // merge below, so this read must precede the seed load.
                user = await JsonSerializer.DeserializeAsync<RegistryFile>(fs, JsonOpts, ct);
                if (user?.DiscoveredRuntimes is { Count: > 0 } discovered)
                    foreach (var id in discovered) _discoveredRuntimes.Add(id);
            }

            var asm = typeof(ModelRegistry).Assembly;
            var resourceName = $"{asm.GetName().Name}.Assets.seed-registry.json";
            using (var stream = asm.GetManifestResourceStream(resourceName))
            {
                if (stream is not null)
                {
                    var seed = await JsonSerializer.DeserializeAsync<RegistryFile>(stream, JsonOpts, ct);
                    if (seed is not null)
                    {
                        _seedModels.AddRange(seed.Models);
                        MergeRespectingDiscovered(seed);
                    }
                }
            }

            // If the catalog refresher produced new entries last time, we want them
            // to take precedence over what was just loaded from the seed registry,
            // so finish with the user models merge.
            if (user is not null) Merge(user);

            _loaded = true;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Persists the user-discovered models as an overlay file (<c>models.json</c>).
    /// Catalog refreshers call this when they find models not in the shipped seed.
    /// </summary>
    public async Task SaveOverlayAsync(IEnumerable<ModelDescriptor> userModels, CancellationToken ct = default)
        => await SaveOverlayAsync(userModels, null, ct).ConfigureAwait(false);

    /// <summary>
    /// Persists the user-discovered models AND the runtime ids that produced
    /// them. Discovered runtimes survive a merge with the shipped seed: a
    /// family listed in seed-registry.json under a discovered runtime id is
    /// dropped in favour of what the refresher found.
    /// </summary>
    public async Task SaveOverlayAsync(
        IEnumerable<ModelDescriptor> userModels,
        IEnumerable<string>? discoveredRuntimes,
        CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var modelList = userModels.ToList();

            if (discoveredRuntimes is not null)
                foreach (var id in discoveredRuntimes) _discoveredRuntimes.Add(id);

            var path = Path.Combine(_storage.Ensure(_storage.Registry), "models.json");
            var file = new RegistryFile
            {
                Runtimes = _runtimes,
                Models = modelList,
                DiscoveredRuntimes = _discoveredRuntimes.ToList(),
            };
            var tmpPath = path + ".tmp";
            await using (var fs = File.Create(tmpPath))
            {
                await JsonSerializer.SerializeAsync(fs, file, JsonOpts, ct);
            }
            File.Move(tmpPath, path, overwrite: true);
            // Memory is updated only after the file is replaced; if serialization throws,
            // _models and models.json stay as they were.
            _models.Clear();
            _models.AddRange(modelList);
            // Marking loaded prevents a later LoadAsync from rebuilding over the overlay just
            // saved.
            _loaded = true;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Adds a newly-discovered runtime descriptor (e.g. from a probe pass)
    /// to the in-memory registry, replacing one with the same id. Thread-safe;
    /// call <see cref="LoadAsync"/> first if you need to ensure the seed is present.
    /// </summary>
    public async Task UpsertRuntimeAsync(RuntimeDescriptor runtime, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _runtimes.RemoveAll(x => x.Id == runtime.Id);
            _runtimes.Add(runtime);
        }
        finally { _gate.Release(); }
    }

    private void Merge(RegistryFile f)
    {
        foreach (var r in f.Runtimes)
            if (!_runtimes.Any(x => x.Id == r.Id)) _runtimes.Add(r);
        foreach (var m in f.Models)
        {
            // Replace seed-provided descriptors with refreshed entries (same key).
            _models.RemoveAll(x => x.Key == m.Key);
            _models.Add(m);
        }
    }

    /// <summary>
    /// Seed-merge variant that respects previously-discovered runtimes:
    /// seed entries for a discovered runtime id are silently dropped so
    /// they cannot revert the last refresher's batch.
    /// </summary>
    private void MergeRespectingDiscovered(RegistryFile f)
    {
        foreach (var r in f.Runtimes)
            if (!_runtimes.Any(x => x.Id == r.Id)) _runtimes.Add(r);
        foreach (var m in f.Models)
        {
            // Seed entries of a discovered runtime are dropped whole, not just per key, so seed
            // families the refresher no longer lists do not come back.
            if (_discoveredRuntimes.Contains(m.Key.RuntimeId)) continue;
            _models.RemoveAll(x => x.Key == m.Key);
            _models.Add(m);
        }
    }

    private sealed class RegistryFile
    {
        public List<RuntimeDescriptor> Runtimes { get; set; } = new();
        public List<ModelDescriptor> Models { get; set; } = new();
        public List<string> DiscoveredRuntimes { get; set; } = new();
    }

    private sealed class ModelKeyConverter : JsonConverter<ModelKey>
    {
        public override ModelKey Read(ref Utf8JsonReader reader, Type t, JsonSerializerOptions o)
            => ModelKey.TryParse(reader.GetString(), out var k) ? k : default;
        public override void Write(Utf8JsonWriter writer, ModelKey value, JsonSerializerOptions o)
            => writer.WriteStringValue(value.ToString());
    }
}
