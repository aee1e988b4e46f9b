using GalteVex.V2.Core.Storage;
using GalteVex.V2.Core.Telemetry;
using System.Text.Json;

namespace GalteVex.V2.Telemetry.Buffer;

/// <summary>
/// Local JSONL spool. Appends events durably; rotates files by day and size and caps
/// the number of spooled files. Never blocks callers beyond a single serialized append.
/// </summary>
public sealed class JsonlEventBuffer
{
    private const long MaxFileBytes = 4 * 1024 * 1024;   // rotate at 4MB
    private const int MaxBufferedFiles = 32;

    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    private readonly string _dir;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public JsonlEventBuffer(ISharedStorage storage)
    {
        _dir = storage.Ensure(Path.Combine(storage.Telemetry, "spool"));
    }

    public async Task EnqueueAsync(TelemetryEvent evt, CancellationToken ct)
    {
        // One gate serializes appends, snapshots and deletes, so the sender never lists or removes
        // a file mid-rotation.
        await _gate.WaitAsync(ct);
        try
        {
            string file = CurrentFile();
            string line = JsonSerializer.Serialize(evt, JsonOpts);
            // A trailing newline keeps one record per line for the JSONL reader.
            await File.AppendAllTextAsync(file, line + "\n", System.Text.Encoding.UTF8, ct);
            EnforceCap();
        }
        finally { _gate.Release(); }
    }

    /// <summary>Snapshot the spooled files for the drainer, in name order.</summary>
    public async Task<IReadOnlyList<string>> SnapshotPendingFilesAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            return Directory.GetFiles(_dir, "*.jsonl")
                .OrderBy(f => f)
                .ToList();
        }
        finally { _gate.Release(); }
    }

    /// <summary>Drop the first <paramref name="readLines"/> lines the drainer read; the file goes once nothing follows them.</summary>
    public async Task DeleteAsync(string file, int readLines, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (!File.Exists(file)) return;
            // Lines appended while the drainer was sending stay spooled for the next flush.
            var appended = (await File.ReadAllLinesAsync(file, ct)).Skip(readLines).ToArray();
            if (appended.Length == 0) File.Delete(file);
            else await File.WriteAllLinesAsync(file, appended, ct);
        }
        finally { _gate.Release(); }
    }

    private string CurrentFile()
    {
        string name = $"events-{DateTime.UtcNow:yyyyMMdd}.jsonl";
        string path = Path.Combine(_dir, name);
        // When the day's file reaches 4 MB it is renamed to a millisecond-stamped name and the
        // same day path is returned, so the append recreates it empty.
        if (File.Exists(path) && new FileInfo(path).Length >= MaxFileBytes)
        {
            // close current by renaming to a sealed chunk
            string sealedPath = Path.Combine(_dir,
                $"events-{DateTime.UtcNow:yyyyMMddTHHmmssfff}.jsonl");
            File.Move(path, sealedPath);
        }
        return path;
    }

    private void EnforceCap()
    {
        var files = Directory.GetFiles(_dir, "*.jsonl")
            .OrderBy(f => f)
            .ToList();
        // Names sort by day first, so deleting from the front drops the oldest day's files and the
        // current day's file survives. Failed deletes still leave the list, so the loop always
        // ends after at most the excess count.
        while (files.Count > MaxBufferedFiles)
        {
            try { File.Delete(files[0]); } catch { /* best effort */ }
            files.RemoveAt(0);
        }
    }
}
