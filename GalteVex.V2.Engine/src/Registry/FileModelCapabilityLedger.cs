using System.Text.Json;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Core.Telemetry;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Engine.Registry;

/// <summary>
/// File-backed <see cref="IModelCapabilityLedger"/> persisted in the shared storage directory
/// as <c>model-capabilities.json</c>: the <c>(model, capability)</c> supports/does-not-support
/// facts this install has learned. Gate-serialized; read-modify-write re-reads the file, merges,
/// and writes via <c>.tmp</c>+<c>File.Move</c>. Best-effort: a corrupt or unreadable file reads
/// empty and an observation that fails to persist is swallowed — a capability write must never
/// break the operation that was being verified.
///
/// <para>A new or changed fact is also shared through telemetry, and the file carries a
/// <c>schema</c> version alongside the facts.</para></summary>
public sealed partial class FileModelCapabilityLedger : IModelCapabilityLedger {
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    private readonly string _path;
    private readonly ITelemetryClient? _telemetry;
    private readonly ILogger<FileModelCapabilityLedger>? _log;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public FileModelCapabilityLedger(ISharedStorage storage, ITelemetryClient? telemetry = null,
        ILogger<FileModelCapabilityLedger>? log = null) {
        var dir = storage.Ensure(storage.Registry);
        _path = Path.Combine(dir, "model-capabilities.json");
        _telemetry = telemetry;
        _log = log;
    }

    public async Task RecordAsync(ModelCapabilityObservation observation, CancellationToken ct = default) {
        // An observation without a model or capability is dropped silently, with no log and no
        // telemetry.
        if (observation is null || string.IsNullOrWhiteSpace(observation.ModelKey)
            || string.IsNullOrWhiteSpace(observation.Capability)) return;

        // Whether the *fact* changed (new pair or flipped tri-state) decides whether to upload —
        // re-confirming a known fact is not worth a round trip.
        var changed = false;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try {
            // Every write re-reads the file rather than caching it, so a write from any other
            // process before this point is merged in, not lost.
            var map = LoadUnlocked();
            var key = Key(observation.ModelKey, observation.Capability);
            var now = DateTimeOffset.UtcNow;
            if (map.TryGetValue(key, out var existing)) {
                // Only a flip of Supported counts as changed, so updating Source or Detail alone
                // is stored but never uploaded.
                changed = existing.Supported != observation.Supported;
                // A null Detail keeps the earlier one, and FirstSeenUtc is carried over from the
                // existing record.
                map[key] = existing with {
                    Supported = observation.Supported,
                    Source = observation.Source,
                    Detail = observation.Detail ?? existing.Detail,
                    LastSeenUtc = now,
                    Count = existing.Count + 1
                };
            }
            else {
                changed = true;
                map[key] = new ModelCapabilityRecord(observation.ModelKey, observation.Capability,
                    observation.Supported, observation.Source, observation.Detail, now, now, 1);
            }
            // An exception from the save is swallowed below, leaving changed true, so a fact that
            // failed to persist may still be shared.
            SaveUnlocked(map.Values);
        }
        catch (OperationCanceledException) {
            // Cancellation is the one failure passed to the caller, both while waiting on the gate
            // and inside the write.
            throw;
        }
        catch (Exception ex) {
            _log?.LogDebug(ex, "Recording model capability observation failed (best-effort).");
        }
        finally {
            _gate.Release();
        }

        // Share after releasing the gate — the upload is network I/O and telemetry must not serialize writers.
        if (changed && _telemetry is not null) {
            try {
                await _telemetry.TrackAsync(TelemetryEventName, new Dictionary<string, object> {
                    ["model_key"] = observation.ModelKey,
                    ["capability"] = observation.Capability,
                    ["supported"] = observation.Supported,
                    ["source"] = observation.Source
                }, ct).ConfigureAwait(false);
            }
            catch (Exception ex) {
                _log?.LogDebug(ex, "Sharing model capability observation failed (best-effort).");
            }
        }
    }

    public async Task<IReadOnlyList<ModelCapabilityRecord>> ListAsync(CancellationToken ct = default) {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try {
            // Sorting by ModelKey alone leaves the order of one model's capabilities as the
            // dictionary yields them.
            return LoadUnlocked().Values.OrderBy(f => f.ModelKey, StringComparer.Ordinal).ToList();
        }
        finally {
            _gate.Release();
        }
    }

    public async Task ClearAsync(CancellationToken ct = default) {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try {
            // Clearing removes the whole file, so counts and first-seen times restart from 1 on
            // the next observation.
            if (File.Exists(_path)) File.Delete(_path);
        }
        catch (Exception ex) {
            _log?.LogDebug(ex, "Clearing model capability ledger failed.");
        }
        finally {
            _gate.Release();
        }
    }

    /// <summary>Case-insensitive capability key (callers pass constants, but normalize anyway); the
    /// ASCII control separator can't collide with a printable capability name.</summary>
    private static string Key(string modelKey, string capability)
        => modelKey + "\x01" + capability.ToLowerInvariant();

    /// <summary>Load the file under the gate; a missing/corrupt file reads as an empty ledger.</summary>
    private Dictionary<string, ModelCapabilityRecord> LoadUnlocked() {
        // Ordinal keys keep the model part case-sensitive, and only the capability part is
        // lowercased by Key.
        var map = new Dictionary<string, ModelCapabilityRecord>(StringComparer.Ordinal);
        if (!File.Exists(_path)) return map;
        try {
            var loaded = JsonSerializer.Deserialize<CapabilityFile>(File.ReadAllText(_path), JsonOpts);
            if (loaded?.Facts is null) return map;
            foreach (var fact in loaded.Facts) {
                if (string.IsNullOrWhiteSpace(fact.ModelKey) || string.IsNullOrWhiteSpace(fact.Capability)) continue;
                // Reusing Key makes case variants of one capability collapse on load, with the
                // later fact in the file winning.
                map[Key(fact.ModelKey, fact.Capability)] = fact;
            }
        }
        catch {
            // Corrupt/locked file → an empty ledger; facts simply get re-observed next time.
        }
        return map;
    }

    /// <summary>Persist under the gate, atomic via <c>.tmp</c>+<c>File.Move</c>.</summary>
    private void SaveUnlocked(IEnumerable<ModelCapabilityRecord> facts) {
        // Schema is always written as 1, and LoadUnlocked never checks it.
        var file = new CapabilityFile {
            Schema = 1,
            Facts = facts.OrderBy(f => f.ModelKey, StringComparer.Ordinal).ToList()
        };
        // A crash mid-write only leaves a stray .tmp file, and the next save overwrites it.
        var temp = _path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(file, JsonOpts));
        // Replacing with overwrite means readers see either the old file or the complete new one,
        // never a partial write.
        File.Move(temp, _path, overwrite: true);
    }
}
