/*
 * Keeps star ratings per model in memory and saves them as a JSON object in the shared registry
 * directory. The constructor resolves the file path and loads saved ratings once. SetRatingAsync
 * validates the value, checks usage, updates the map and rewrites the whole file while holding a
 * one-slot semaphore, then raises RatingChanged. Keys are written with ModelKey.ToString and read
 * back with ModelKey.TryParse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Storage;

namespace GalteVex.V2.Engine.Registry;

/// <summary>
/// File-backed ratings store. Model is rateable only when it has been used
/// (as determined by <see cref="IModelUsageTracker"/> if provided, otherwise always allowed).
/// </summary>
public sealed class FileModelRatingService : IModelRatingService
{
    private readonly string _path;
    private readonly IModelUsageTracker? _usage;
    /// <summary>
    /// All returns this same instance rather than a copy, so readers see later changes.
    /// </summary>
    private Dictionary<ModelKey, int> _ratings = new();
    private readonly SemaphoreSlim _gate = new(1, 1);

    public FileModelRatingService(ISharedStorage storage) : this(storage, null) { }

    public FileModelRatingService(ISharedStorage storage, IModelUsageTracker? usage)
    {
        var dir = storage.Ensure(storage.Registry);
        _path = Path.Combine(dir, "ratings.json");
        _usage = usage;
        Load();
    }

    public int? GetRating(ModelKey key) => _ratings.TryGetValue(key, out var r) ? r : null;

    /// <summary>
    /// With no tracker, every key is rateable.
    /// </summary>
    public bool CanRate(ModelKey key)
        => _usage?.HasUsed(key) ?? true;

    public event EventHandler<ModelRatingChangedEventArgs>? RatingChanged;

    public async Task SetRatingAsync(ModelKey key, int starsZeroToFive, CancellationToken ct = default)
    {
        // Only values 0 through 5 pass; for example, 6 throws before any state changes.
        if (starsZeroToFive is < 0 or > 5) throw new ArgumentOutOfRangeException(nameof(starsZeroToFive));
        // A model that has not been used returns here without changing anything or raising the
        // event.
        if (!CanRate(key)) return; // silent no-op if unused

        await _gate.WaitAsync(ct);
        try
        {
            _ratings[key] = starsZeroToFive;
            // The whole map is rewritten on every change, using string keys so that Load can parse
            // them back.
            await File.WriteAllTextAsync(_path,
                JsonSerializer.Serialize(_ratings.ToDictionary(k => k.Key.ToString(), v => v.Value)), ct);
        }
        finally { _gate.Release(); }
        // The event is raised after the gate is released, so a handler can call SetRatingAsync
        // without waiting on the gate.
        RatingChanged?.Invoke(this, new ModelRatingChangedEventArgs(key, starsZeroToFive));
    }

    public IReadOnlyDictionary<ModelKey, int> All => _ratings;

    private void Load()
    {
        if (!File.Exists(_path)) return;
        // Any read or deserialization error is swallowed, and the service starts with no ratings.
        try
        {
            var raw = JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(_path));
            if (raw is null) return;
            // Keys that fail to parse are skipped, and values are not range-checked here.
            foreach (var (k, v) in raw)
                if (ModelKey.TryParse(k, out var key))
                    _ratings[key] = v;
        }
        catch { }
    }
}
