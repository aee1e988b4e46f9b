/*
 * Appends audit entries to per-UTC-day files as one-line camel-case JSON, linked into an
 * HMAC-SHA256 hash chain. WriteAsync works under a single-slot semaphore. On its first call it
 * recovers the previous chain hash from the most recent day file. It then stamps each entry with
 * that hash, hashes the canonical JSON, appends the line and advances the in-memory hash. The key
 * comes from the caller or from the key vault for the root directory. Failures other than
 * cancellation go to stderr at a limited rate rather than being thrown.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CalriLio.Abstractions;

namespace CalriLio.Sdk.Audit;

public sealed class JsonlAuditSink : IAppUseAuditSink, IDisposable
{
    private readonly string _rootDir;
    private readonly byte[] _hmacKey;
    /// <summary>
    /// Set once the previous hash has been read from disk; read and written only while _writeLock
    /// is held, together with _prevHash.
    /// </summary>
    private bool _chainHydrated;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Genesis value of 64 '0' characters, the same length as a lowercase hex SHA-256 hash, which
    /// ComputeChainHash requires.
    /// </summary>
    private string _prevHash = new string('0', 64);
    private static readonly JsonSerializerOptions CanonicalJson = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    // Sink failures are not swallowed silently: a rate-limited Console.Error
    // trace is emitted, at most once per minute, so a sustained disk outage
    // doesn't spam the log but a transient blip still gets visibility.
    private readonly TimeSpan _errorTraceCooldown = TimeSpan.FromMinutes(1);
    private DateTimeOffset _lastErrorTrace = DateTimeOffset.MinValue;

    public JsonlAuditSink(string rootDir, byte[]? hmacKey = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDir);
        _rootDir = rootDir;
        Directory.CreateDirectory(_rootDir);
        _hmacKey = hmacKey ?? AppUseAuditKeyVault.GetOrCreate(_rootDir);
    }

    public async Task WriteAsync(AppUseAuditEntry entry, CancellationToken ct)
    {
        try
        {
            await _writeLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // On first write after process start, continue the chain from
                // the on-disk log; if no prior log exists, start from the
                // genesis (zero) hash.
                if (!_chainHydrated)
                {
                    var prev = await ReadLastChainHashAsync(ct).ConfigureAwait(false);
                    _prevHash = prev ?? new string('0', 64);
                    _chainHydrated = true;
                }

                // The hash covers the entry with PrevHash set and ChainHash empty, so a verifier
                // can blank ChainHash, reserialize with the same options and recompute it. For
                // example, the first entry after genesis hashes 64 zeros plus its JSON, and the
                // next entry carries that result as its PrevHash.
                var stamped = entry with { PrevHash = _prevHash, ChainHash = string.Empty };
                var canonical = JsonSerializer.Serialize(
                    stamped with { ChainHash = string.Empty }, CanonicalJson);
                var chain = ComputeChainHash(_hmacKey, _prevHash, canonical);
                var full = stamped with { ChainHash = chain };
                var line = JsonSerializer.Serialize(full, CanonicalJson) + "\n";

                var file = DayFile(entry.At);
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                await File.AppendAllTextAsync(file, line, Encoding.UTF8, ct).ConfigureAwait(false);

                // Advanced only after the append succeeded, so a failed write leaves the chain
                // pointing at the last line actually written.
                _prevHash = chain;
                return;
            }
            finally
            {
                _writeLock.Release();
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation, including while waiting for the lock, reaches the caller instead of
            // being handled as a sink failure.
            throw;
        }
        catch (Exception ex)
        {
            // Soft fail, but make durable-log loss visible to operators.
            // Rate-limited (one trace per minute) so a long-running incident
            // doesn't flood the host log.
            var now = DateTimeOffset.UtcNow;
            if (now - _lastErrorTrace > _errorTraceCooldown)
            {
                _lastErrorTrace = now;
                Console.Error.WriteLine(
                    $"[AppUse audit] sink write failed: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    public static string ComputeChainHash(byte[] key, string prevHash, string canonicalJson)
    {
        using var hmac = new HMACSHA256(key);
        var prevBytes = Encoding.ASCII.GetBytes(prevHash);
        // Exactly the first 64 bytes of prevHash are hashed, so prevHash must be at least 64 ASCII
        // characters; both the genesis string and the hex output are.
        hmac.TransformBlock(prevBytes, 0, 64, null, 0);
        var canonBytes = Encoding.UTF8.GetBytes(canonicalJson);
        hmac.TransformFinalBlock(canonBytes, 0, canonBytes.Length);
        return Convert.ToHexStringLower(hmac.Hash!);
    }

    private async Task<string?> ReadLastChainHashAsync(CancellationToken ct)
    {
        var today = DateTimeOffset.UtcNow;
        const int maxDays = 14;
        // Probes today's UTC file, then up to 13 earlier days; if none has a parseable last line
        // with a string chainHash, null is returned and the chain restarts from genesis.
        for (int back = 0; back < maxDays; back++)
        {
            var probeDate = today.AddDays(-back);
            var file = DayFile(probeDate);
            if (!File.Exists(file)) continue;
            string? lastLine = null;
            using (var reader = new StreamReader(file))
            {
                while (!reader.EndOfStream)
                {
                    ct.ThrowIfCancellationRequested();
                    var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                    // Blank lines, such as after a trailing newline, are skipped so the last real
                    // entry is the one parsed.
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    lastLine = line;
                }
            }
            if (lastLine is null) continue;
            try
            {
                using var doc = JsonDocument.Parse(lastLine);
                if (doc.RootElement.TryGetProperty("chainHash", out var hEl)
                    && hEl.ValueKind == JsonValueKind.String)
                {
                    return hEl.GetString();
                }
            }
            catch (JsonException)
            {
                // skip corrupted last line, try earlier day
            }
        }
        return null;
    }

    /// <summary>
    /// One file per UTC calendar day, at rootDir/yyyy-MM-dd/audit.jsonl, chosen by the entry's own
    /// timestamp.
    /// </summary>
    private string DayFile(DateTimeOffset at) =>
        Path.Combine(_rootDir, at.UtcDateTime.ToString("yyyy-MM-dd"), "audit.jsonl");

    public void Dispose() => _writeLock.Dispose();
}
