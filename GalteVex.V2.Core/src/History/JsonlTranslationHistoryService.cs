/*
 * Keeps a per-app translation history as newline-separated JSON entries inside one encrypted file,
 * which is decrypted and rewritten whole on every operation. Operations take the single semaphore,
 * read the file through EncryptedUserFile, work on its lines, then write the file back or delete
 * it. Methods that change the history release the gate before raising Changed and, if a recorder
 * was supplied, recording a provenance event. The constructor runs a one-time plaintext migration
 * before any other use. Delete and prune share RewriteAsync, which filters entries by a predicate
 * and removes the file when nothing is left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalteVex.V2.Core.Security;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Core.Telemetry;

namespace GalteVex.V2.Core.History;

/// <summary>
/// JSON-lines history store with permanent encryption-at-rest.
/// </summary>
public sealed class JsonlTranslationHistoryService : ITranslationHistoryService
{
    private readonly string _path;
    private readonly string _machineId;
    private readonly string _appId;
    private readonly IFileProvenanceRecorder? _provenance;
    public event EventHandler? Changed;

    // One gate per service instance: every public method serialises its
    // read-decrypt-[filter]-write cycle through it so an append and a prune
    // (or a prune and a clear) can't interleave and lose an entry.
    private readonly SemaphoreSlim _gate = new(1, 1);

    public JsonlTranslationHistoryService(ISharedStorage storage, string appId, IMachineIdProvider machineId, IFileProvenanceRecorder? provenance = null)
    {
        // appId becomes part of the file name, so a blank value is rejected before any path is
        // built.
        if (string.IsNullOrWhiteSpace(appId)) throw new ArgumentException("appId required", nameof(appId));
        var dir = storage.Ensure(Path.Combine(storage.UserDataCorpus, "history"));
        _path = Path.Combine(dir, appId + ".stud");
        _machineId = machineId.MachineId;
        _appId = appId;
        _provenance = provenance;
        // One-shot: convert any pre-encryption .jsonl to .stud.
        EncryptedUserFile.MigratePlaintext(Path.Combine(storage.Root, "history", appId + ".jsonl"), _path, _machineId);
    }

    /// <summary>
    /// Decodes UTF-8, splits on '\n' and drops blank or whitespace-only lines; null or empty input
    /// gives an empty list. For example, "a\n\nb" gives ["a","b"].
    /// </summary>
    private static List<string> SplitLines(byte[] plaintext)
    {
        var lines = new List<string>();
        if (plaintext is null || plaintext.Length == 0) return lines;
        foreach (var line in Encoding.UTF8.GetString(plaintext).Split('\n'))
        {
            if (!string.IsNullOrWhiteSpace(line)) lines.Add(line);
        }
        return lines;
    }

    public async Task<IReadOnlyList<TranslationHistoryEntry>> ListAsync(int maxCount = 200, CancellationToken ct = default)
    {
        // This existence check runs outside the gate, so a missing file returns an empty list
        // without waiting on a writer.
        if (!File.Exists(_path)) return Array.Empty<TranslationHistoryEntry>();

        var entries = new List<TranslationHistoryEntry>();
        await _gate.WaitAsync(ct);
        try
        {
            var bytes = await EncryptedUserFile.ReadAsync(_path, ct).ConfigureAwait(false);
            foreach (var line in SplitLines(bytes))
            {
                ct.ThrowIfCancellationRequested();
                // Skip corrupt lines instead of throwing: a partial or empty
                // write from a prior crash should not grey out the whole
                // history panel.
                try
                {
                    var entry = JsonSerializer.Deserialize<TranslationHistoryEntry>(line);
                    if (entry is not null) entries.Add(entry);
                }
                catch
                {
                    // Corrupt line — skip this entry, keep going.
                }
            }
        }
        finally
        {
            _gate.Release();
        }
        // Appends go to the end, so the file is oldest first. Reversing before truncating keeps
        // the newest entries: 250 entries with maxCount 200 drops the 50 oldest.
        entries.Reverse();   // newest first
        if (entries.Count > maxCount) entries.RemoveRange(maxCount, entries.Count - maxCount);
        return entries;
    }

    public async Task<TranslationHistoryEntry> AppendAsync(TranslationHistoryEntry entry, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        bool existedBefore;
        try
        {
            // Captured under the gate so the provenance verb ("created" or "modified") matches the
            // state this append actually saw.
            existedBefore = File.Exists(_path);
            var lines = SplitLines(await EncryptedUserFile.ReadAsync(_path, ct).ConfigureAwait(false));
            lines.Add(JsonSerializer.Serialize(entry));
            // The whole history is re-encrypted and written back, joined by '\n' with no trailing
            // newline.
            await EncryptedUserFile.WriteAsync(_path, Encoding.UTF8.GetBytes(string.Join('\n', lines)), _machineId, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }

        // Raised after the gate is released: SemaphoreSlim is not reentrant, so a handler that
        // calls back into this service while the gate was held would wait forever.
        Changed?.Invoke(this, EventArgs.Empty);
        await RecordProvenanceAsync(existedBefore ? "modified" : "created", ct).ConfigureAwait(false);
        return entry;
    }

    public async Task DeleteAsync(string id, CancellationToken ct = default)
    {
        if (!File.Exists(_path)) return;
        // Ids are matched with ordinary string equality, which is case-sensitive.
        await RewriteAsync(e => e.Id != id, ct);
    }

    public async Task ClearAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        bool existedBefore;
        try
        {
            existedBefore = File.Exists(_path);
            if (existedBefore) File.Delete(_path);
        }
        finally
        {
            _gate.Release();
        }
        // Changed fires even when there was no file, but provenance is recorded only when a file
        // was actually deleted.
        Changed?.Invoke(this, EventArgs.Empty);
        if (existedBefore) await RecordProvenanceAsync("deleted", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Drops entries older than <paramref name="retentionDays"/>.
    /// Pass <c>null</c> or a non-positive value to disable pruning (keeps all, forever).
    /// Returns the number of entries removed.
    /// </summary>
    public async Task<int> PruneAsync(int? retentionDays, CancellationToken ct = default)
    {
        if (retentionDays is null or <= 0) return 0;
        if (!File.Exists(_path)) return 0;

        // With retentionDays 30, the cutoff is now minus 30 days. Entries stamped at or after the
        // cutoff are kept.
        var cutoff = DateTime.UtcNow.AddDays(-retentionDays.Value);
        int removed = 0;
        await RewriteAsync(e =>
        {
            // The count is made inside the predicate, so it covers only parsed entries that were
            // filtered out. Corrupt lines dropped by RewriteAsync are not counted.
            var keep = e.TimestampUtc >= cutoff;
            if (!keep) removed++;
            return keep;
        }, ct);
        return removed;
    }

    private async Task RewriteAsync(Func<TranslationHistoryEntry, bool> keep, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        bool changedOrDeleted;
        try
        {
            var keptLines = new List<string>();
            var bytes = await EncryptedUserFile.ReadAsync(_path, ct).ConfigureAwait(false);
            foreach (var line in SplitLines(bytes))
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    var entry = JsonSerializer.Deserialize<TranslationHistoryEntry>(line);
                    // A line that parses to null (the JSON literal null) is kept unchanged rather
                    // than passed to the predicate.
                    if (entry is null || keep(entry)) keptLines.Add(line);
                }
                catch
                {
                    // Corrupt line — drop it during rewrite (effectively self-heals the file).
                }
            }

            // When nothing survives, the file is deleted instead of writing an empty encrypted
            // file, and the change is reported as "deleted".
            if (keptLines.Count == 0)
            {
                if (File.Exists(_path)) File.Delete(_path);
                changedOrDeleted = false; // "deleted"
            }
            else
            {
                await EncryptedUserFile.WriteAsync(_path, Encoding.UTF8.GetBytes(string.Join('\n', keptLines)), _machineId, ct).ConfigureAwait(false);
                changedOrDeleted = true; // "modified"
            }
        }
        finally
        {
            _gate.Release();
        }
        // Changed and provenance fire even when no entry was removed. For example, deleting an
        // unknown id still records "modified".
        Changed?.Invoke(this, EventArgs.Empty);
        await RecordProvenanceAsync(changedOrDeleted ? "modified" : "deleted", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// When no recorder is supplied, this returns an already-completed ValueTask. Every event uses
    /// the same item id, built from appId.
    /// </summary>
    private ValueTask RecordProvenanceAsync(string verb, CancellationToken ct) =>
        _provenance is null ? default : _provenance.RecordAsync(
            new FileProvenanceEvent($"{_appId}/history", "History", verb, ProvenanceFileKind.History, null, "history", null, ItemId: $"{_appId}-history", AppIdOverride: _appId),
            ct);
}
