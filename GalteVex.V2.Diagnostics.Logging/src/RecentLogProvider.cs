/*
 * Finds this app's most recently written log file under the storage root's logs folder, reads at
 * most its last _maxBytes bytes, keeps at most the last _maxLines lines, and passes each non-empty
 * line through RedactionEnricher.Redact into one text attachment. CollectRecentAsync runs on a
 * worker thread: NewestLogFile picks the file, using IsOwnRolledLog to filter names, and ReadTail
 * reads it. Any exception in that chain, including cancellation raised while reading, yields null
 * instead of a faulted task.
 */
using GalteVex.V2.Core.Diagnostics;
using GalteVex.V2.Core.Storage;
using System.Text;

namespace GalteVex.V2.Diagnostics.Logging;

/// <summary>
/// <see cref="IDiagnosticLogProvider"/> that snapshots the TAIL of the app's own
/// most-recent daily Serilog file for chat bundle attachments.
/// </summary>
public sealed class RecentLogProvider(
    ISharedStorage storage,
    string appId,
    int maxBytes = 256 * 1024,
    int maxLines = 2000) : IDiagnosticLogProvider
{
    private readonly ISharedStorage _storage = storage;
    private readonly string _appId = appId;
    /// <summary>
    /// Floors the limits: a maxBytes of 0 or less becomes 4096, and a maxLines below 50 becomes 50.
    /// </summary>
    private readonly int _maxBytes = Math.Max(4096, maxBytes);
    private readonly int _maxLines = Math.Max(50, maxLines);

    public Task<DiagnosticLogSnapshot?> CollectRecentAsync(CancellationToken ct = default) =>
        Task.Run(() =>
        {
            try
            {
                var file = NewestLogFile();
                if (file is null) return null;
                var (raw, bytesRead) = ReadTail(file, ct);
                if (string.IsNullOrEmpty(raw)) return null;

                // Normalizing CRLF first keeps a trailing '\r' out of the lines. With maxLines 50
                // and 120 lines, elements 70 to 119 are kept.
                var allLines = raw.Replace("\r\n", "\n").Split('\n');
                var lines = allLines.Length > _maxLines
                    ? allLines[^_maxLines..]
                    : allLines;

                var sb = new StringBuilder(lines.Length * 80);
                sb.Append("# ").Append(_appId)
                    .Append(" — recent log tail (personal info redacted on this device)\n");
                var lineCount = 0;
                foreach (var line in lines)
                {
                    // Empty lines keep their place in the text but are not counted, so lineCount
                    // reports only non-empty redacted lines.
                    if (line.Length == 0)
                    {
                        sb.Append('\n');
                        continue;
                    }
                    sb.Append(RedactionEnricher.Redact(line)).Append('\n');
                    lineCount++;
                }

                // bytesRead is the size of the raw tail before redaction, not the length of the
                // returned text.
                return new DiagnosticLogSnapshot(
                    _appId + "-logs.txt",
                    sb.ToString(),
                    lineCount,
                    1,
                    bytesRead);
            }
            catch
            {
                return null; // best-effort
            }
        }, ct);

    /// <summary>
    /// Newest mtime among this app's OWN plain rolled files across the
    /// three most recent logs/yyyyMMdd/ folders and the logs root itself.
    /// </summary>
    private FileInfo? NewestLogFile()
    {
        var logsRoot = Path.Combine(_storage.Root, "logs");
        if (!Directory.Exists(logsRoot)) return null;

        // Ordinal is correct here on purpose: yyyyMMdd names are ASCII digits.
        var dateFolders = Directory.EnumerateDirectories(logsRoot)
            .OrderByDescending(p => p, StringComparer.Ordinal)
            .Take(3)
            .Prepend(logsRoot); // legacy flat-logs fallback

        // The strict '>' keeps the first file seen on a tie, so the root folder, enumerated first,
        // wins ties.
        FileInfo? best = null;
        foreach (var dir in dateFolders)
        {
            IEnumerable<string> candidates;
            // If starting the enumeration of a folder throws, that folder is skipped instead of
            // failing the whole search.
            try { candidates = Directory.EnumerateFiles(dir, _appId + "-*.log"); }
            catch { continue; }

            foreach (var path in candidates)
            {
                // The wildcard also matches other names; re-check the exact pattern.
                if (!IsOwnRolledLog(Path.GetFileName(path))) continue;
                FileInfo fi;
                try { fi = new FileInfo(path); } catch { continue; }
                if (best is null || fi.LastWriteTimeUtc > best.LastWriteTimeUtc) best = fi;
            }
        }
        return best;
    }

    private bool IsOwnRolledLog(string fileName)
    {
        // {appId}-{yyyyMMdd}.log plain, or {appId}-{yyyyMMdd}_NNN.log rolled.
        var prefix = _appId + "-";
        if (!fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
        if (!fileName.EndsWith(".log", StringComparison.OrdinalIgnoreCase)) return false;
        // With appId "app", "app-12345678_001.log" leaves middle "12345678_001".
        var middle = fileName[prefix.Length..^".log".Length];
        // "app-.log" leaves an empty middle and is rejected; a middle such as "x" fails the
        // digit-or-underscore check.
        if (middle.Length == 0) return false;
        foreach (var ch in middle)
        {
            if (!char.IsDigit(ch) && ch != '_') return false;
        }
        return true;
    }

    /// <summary>Reads up to <see cref="_maxBytes"/> of the file's tail.</summary>
    private (string Content, long BytesRead) ReadTail(FileInfo file, CancellationToken ct)
    {
        using var fs = new FileStream(
            file.FullName,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);

        var length = fs.Length;
        // For a 300000-byte file with maxBytes 262144, skip is 37856 and remaining is 262144. A
        // smaller file gets skip 0 and is read whole, and remaining always fits in an int.
        var skip = Math.Max(0L, length - _maxBytes);
        fs.Seek(skip, SeekOrigin.Begin);

        var remaining = (int)(length - skip);
        var buffer = new byte[remaining];
        var readTotal = 0;
        while (readTotal < remaining)
        {
            ct.ThrowIfCancellationRequested();
            var n = fs.Read(buffer, readTotal, remaining - readTotal);
            // A zero-length read means the file ended early, so only readTotal bytes are decoded.
            if (n <= 0) break;
            readTotal += n;
        }

        // A seek into the middle of a UTF-8 sequence garbles only the first partial line, which is
        // removed below.
        var text = Encoding.UTF8.GetString(buffer, 0, readTotal);
        if (skip > 0)
        {
            // Drop the leading partial line left behind by the seek.
            var nl = text.IndexOf('\n');
            // With no newline, or a newline as the last character, the text is kept as it is.
            if (nl is >= 0 and < (int.MaxValue - 1) && nl + 1 < text.Length)
                text = text[(nl + 1)..];
        }
        return (text, readTotal);
    }
}
