/*
 * Keeps every learner's progress in one encrypted JSON file under the shared user-data folder,
 * read and rewritten whole on each call. A single SemaphoreSlim serializes all public operations
 * of this instance, so LoadUnlocked and WriteUnlocked run only while it is held. Saves and deletes
 * load the full list, change it in memory, then write it through a temporary file that replaces
 * the original. Reads tolerate a damaged file by returning an empty list, while writes do not
 * proceed when the damaged file could not be preserved.
 */
using System.Text;
using System.Text.Json;
using GalteVex.V2.Core.Security;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Core.Telemetry;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Academy.Progress;

/// <summary>
/// Default progress store: one shared, protected document at
/// &lt;UserDataCorpus&gt;/ai-academy/progress.stud holding a JSON list of LearnerProgress.
/// Its profile set is the registry — no separate index file.
/// </summary>
public sealed class FileAcademyProgressStore : IAcademyProgressStore
{
    /// <summary>
    /// Writes camel-case names and matches names case-insensitively on read, so the file
    /// round-trips through this same options object.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private readonly string _path;
    private readonly IMachineIdProvider _machineId;
    private readonly ILogger<FileAcademyProgressStore>? _log;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public FileAcademyProgressStore(ISharedStorage storage, IMachineIdProvider machineId, ILogger<FileAcademyProgressStore>? log = null)
    {
        var dir = storage.Ensure(Path.Combine(storage.UserDataCorpus, "ai-academy"));
        _path = Path.Combine(dir, "progress.stud");
        _machineId = machineId;
        _log = log;
    }

    public async Task<IReadOnlyList<LearnerProgress>> GetAllAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return LoadUnlocked();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Loads the whole list under the lock and filters afterwards. Profile ids compare ordinally,
    /// so ids that differ only in case are different profiles.
    /// </summary>
    public async Task<LearnerProgress?> GetAsync(string profileId, CancellationToken ct = default) =>
        (await GetAllAsync(ct).ConfigureAwait(false)).FirstOrDefault(p => string.Equals(p.Profile.Id, profileId, StringComparison.Ordinal));

    public async Task SaveAsync(LearnerProgress progress, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // forWrite makes an unreadable file throw here, rather than yield an empty list that
            // would then be written over it.
            var all = LoadUnlocked(forWrite: true).ToList();
            // Upserts by ordinal profile id. A match is replaced in place, keeping its position;
            // otherwise the progress is appended at the end.
            var i = all.FindIndex(p => string.Equals(p.Profile.Id, progress.Profile.Id, StringComparison.Ordinal));
            if (i >= 0)
            {
                all[i] = progress;
            }
            else
            {
                all.Add(progress);
            }

            WriteUnlocked(all);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task DeleteAsync(string profileId, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Every entry with that id is removed. An unknown id still rewrites the file with the
            // unchanged list.
            var all = LoadUnlocked(forWrite: true).Where(p => !string.Equals(p.Profile.Id, profileId, StringComparison.Ordinal)).ToList();
            WriteUnlocked(all);
        }
        finally
        {
            _gate.Release();
        }
    }

    private IReadOnlyList<LearnerProgress> LoadUnlocked(bool forWrite = false)
    {
        try
        {
            if (!File.Exists(_path))
            {
                return Array.Empty<LearnerProgress>();
            }

            var blob = File.ReadAllBytes(_path);
            var plain = UserDataProtector.Unprotect(blob);
            var doc = JsonSerializer.Deserialize<List<LearnerProgress>>(Encoding.UTF8.GetString(plain), Json);
            // A document whose JSON is the literal null deserializes to null and is returned as an
            // empty list.
            return doc ?? new List<LearnerProgress>();
        }
        catch (Exception ex)
        {
            // Any read, unprotect or parse failure returns an empty list to readers. A save or
            // delete rethrows when the file could not be read or kept as .bak, so it never
            // overwrites the file from an empty list; content that cannot be decrypted or parsed
            // starts fresh once it is kept as .bak.
            _log?.LogWarning(ex, "Academy progress store unreadable — starting fresh (file kept as .bak)");
            var kept = false;
            try
            {
                File.Copy(_path, _path + ".bak", overwrite: true);
                kept = true;
            }
            catch
            {
                // best effort
            }

            // For example, a JsonException with a successful .bak copy returns empty and the save
            // proceeds. An IOException or UnauthorizedAccessException from reading rethrows
            // whether or not the copy worked.
            if (forWrite && (!kept || ex is IOException or UnauthorizedAccessException))
            {
                throw;
            }

            return Array.Empty<LearnerProgress>();
        }
    }

    private void WriteUnlocked(IReadOnlyList<LearnerProgress> all)
    {
        var plainJson = JsonSerializer.Serialize(all, Json);
        var blob = UserDataProtector.Protect(Encoding.UTF8.GetBytes(plainJson), _machineId.MachineId);
        // The new content is written fully to a .tmp file beside the original first, so a failure
        // mid-write leaves the existing progress.stud unchanged.
        var tmp = _path + ".tmp";
        File.WriteAllBytes(tmp, blob);
        if (File.Exists(_path))
        {
            // File.Replace swaps the temp file into place without keeping a backup. The first
            // write, when no file exists yet, uses Move instead, because Replace needs an existing
            // destination.
            File.Replace(tmp, _path, destinationBackupFileName: null);
        }
        else
        {
            File.Move(tmp, _path);
        }
    }
}
