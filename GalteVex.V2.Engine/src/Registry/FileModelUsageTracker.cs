/*
 * Keeps the set of model keys that have been used, loaded from usage.json in the registry storage
 * folder at construction and rewritten in full whenever a key is added. MarkUsedAsync checks
 * without the lock first, then rechecks under a one-slot semaphore before adding and saving.
 * UsageChanged fires after the lock is released, only for newly added keys. Read and write errors
 * are swallowed, so the set in memory can differ from the file.
 */
using System.Text.Json;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Storage;

namespace GalteVex.V2.Engine.Registry;

public sealed class FileModelUsageTracker : IModelUsageTracker
{
    private readonly string _path;
    private readonly HashSet<ModelKey> _used = new();
    private readonly SemaphoreSlim _gate = new(1, 1);

    public FileModelUsageTracker(ISharedStorage storage)
    {
        var root = storage.Ensure(storage.Registry);
        _path = Path.Combine(root, "usage.json");
        Load();
    }

    public bool HasUsed(ModelKey key) => _used.Contains(key);
    public IReadOnlyCollection<ModelKey> All => _used;

    public event EventHandler<ModelUsageChangedEventArgs>? UsageChanged;

    public async Task MarkUsedAsync(ModelKey key, CancellationToken ct = default)
    {
        if (_used.Contains(key)) return;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!_used.Add(key)) return;
            await PersistAsync(ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
        UsageChanged?.Invoke(this, new ModelUsageChangedEventArgs(key));
    }

    private async Task PersistAsync(CancellationToken ct)
    {
        try
        {
            // Each key's string form maps to true; Load reads only the names back through
            // ModelKey.TryParse and drops names that fail to parse.
            var json = JsonSerializer.Serialize(_used.ToDictionary(k => k.ToString(), _ => true));
            await File.WriteAllTextAsync(_path, json, ct).ConfigureAwait(false);
        }
        catch { /* best-effort */ }
    }

    private void Load()
    {
        if (!File.Exists(_path)) return;
        try
        {
            var dict = JsonSerializer.Deserialize<Dictionary<string, bool>>(File.ReadAllText(_path));
            if (dict is null) return;
            foreach (var key in dict.Keys)
                if (ModelKey.TryParse(key, out var k)) _used.Add(k);
        }
        catch { /* ignore */ }
    }
}
