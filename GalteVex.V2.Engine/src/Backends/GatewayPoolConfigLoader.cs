/*
 * Reads and writes the gateway pool settings as a `gateway.json` file in the storage root. Load
 * parses the file into nullable DTOs and maps them onto a GatewayPoolConfig, filling defaults for
 * absent keys, dropping incomplete workers and normalising accepted workloads. SaveAsync maps the
 * config back, omitting values that equal Load's defaults, and writes through a temporary file.
 * Both methods share the file path and the private DTO classes, whose snake_case JSON names fix
 * the on-disk format.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using GalteVex.V2.Core.Storage;

namespace GalteVex.V2.Engine.Backends;

/// <summary>Disk-backed pool membership (<c>gateway.json</c> under the storage root).</summary>
public static class GatewayPoolConfigLoader
{
    /// <summary>
    /// Web defaults make property matching case-insensitive; the explicit JsonPropertyName
    /// attributes still decide the key names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Null DTO properties are omitted on write, so the values SaveAsync sets to null never appear
    /// in the file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonWriteOpts = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static GatewayPoolConfig Load(ISharedStorage storage)
    {
        var path = Path.Combine(storage.Root, "gateway.json");
        // A missing file is not an error; it yields a default config.
        if (!File.Exists(path))
        {
            return new GatewayPoolConfig();
        }

        try
        {
            using var stream = File.OpenRead(path);
            // A file holding the JSON literal null deserialises to a null DTO rather than
            // throwing.
            var dto = JsonSerializer.Deserialize<Dto>(stream, JsonOpts);
            if (dto is null)
            {
                return new GatewayPoolConfig();
            }

            var workers = (dto.Workers ?? [])
                .Where(w => !string.IsNullOrWhiteSpace(w.Id) && !string.IsNullOrWhiteSpace(w.BaseUrl))
                .Select(w => new GatewayWorker(
                    w.Id.Trim(),
                    w.BaseUrl.Trim().TrimEnd('/'),
                    w.Name,
                    w.BearerToken,
                    w.Weight ?? 1,
                    w.MaxInFlight ?? 0,
                    w.Canary == true,
                    NormalizeAccepts(w.Accepts),
                    w.BackgroundMaxInFlight ?? 0))
                .ToList();

            // Absent keys take fixed defaults, for example health checks every 30 seconds, 3
            // failover retries, round-robin routing and DNS port 8080. Blank token or DNS name
            // strings become null.
            return new GatewayPoolConfig
            {
                Enabled = dto.Enabled == true,
                HealthCheckSeconds = dto.HealthCheckSeconds ?? 30,
                FailoverRetries = dto.FailoverRetries ?? 3,
                RoutingStrategy = dto.RoutingStrategy ?? "round-robin",
                CircuitBreakerThreshold = dto.CircuitBreakerThreshold ?? 3,
                CircuitBreakerCooldownSeconds = dto.CircuitBreakerCooldownSeconds ?? 30,
                AutoDiscoverWorkers = dto.AutoDiscoverWorkers == true,
                DiscoveredWorkerToken = string.IsNullOrWhiteSpace(dto.DiscoveredWorkerToken)
                    ? null
                    : dto.DiscoveredWorkerToken,
                WorkerDnsName = string.IsNullOrWhiteSpace(dto.WorkerDnsName) ? null : dto.WorkerDnsName.Trim(),
                WorkerDnsPort = dto.WorkerDnsPort ?? 8080,
                WorkerDnsUseHttps = dto.WorkerDnsUseHttps == true,
                AllowUntrustedWorkerTls = dto.AllowUntrustedWorkerTls == true,
                CanaryPercent = dto.CanaryPercent ?? 0,
                Workers = workers,
            };
        }
        catch
        {
            // Malformed JSON, IO errors and any other exception fall back to the same default
            // config as a missing file.
            return new GatewayPoolConfig();
        }
    }

    public static async Task SaveAsync(ISharedStorage storage, GatewayPoolConfig config, CancellationToken ct = default)
    {
        var path = Path.Combine(storage.Root, "gateway.json");
        // Some fields that equal Load's defaults are written as null so the file stays minimal.
        // For example, port 8080, canary percent 0 and a false HTTPS flag are dropped and read
        // back as the same values. Other fields, such as the retry count, are always written.
        var dto = new Dto
        {
            Enabled = config.Enabled,
            HealthCheckSeconds = config.HealthCheckSeconds,
            FailoverRetries = config.FailoverRetries,
            RoutingStrategy = config.RoutingStrategy,
            CircuitBreakerThreshold = config.CircuitBreakerThreshold,
            CircuitBreakerCooldownSeconds = config.CircuitBreakerCooldownSeconds,
            AutoDiscoverWorkers = config.AutoDiscoverWorkers,
            DiscoveredWorkerToken = config.DiscoveredWorkerToken,
            WorkerDnsName = config.WorkerDnsName,
            WorkerDnsPort = config.WorkerDnsPort != 8080 ? config.WorkerDnsPort : null,
            WorkerDnsUseHttps = config.WorkerDnsUseHttps ? true : null,
            AllowUntrustedWorkerTls = config.AllowUntrustedWorkerTls,
            CanaryPercent = config.CanaryPercent != 0 ? config.CanaryPercent : null,
            Workers = config.Workers.Select(w => new WorkerDto
            {
                Id = w.Id,
                BaseUrl = w.BaseUrl,
                Name = w.Name,
                BearerToken = w.BearerToken,
                Weight = w.Weight,
                MaxInFlight = w.MaxInFlight != 0 ? w.MaxInFlight : null,
                Canary = w.Canary ? true : null,
                Accepts = w.Accepts is { Count: > 0 } ? [..w.Accepts] : null,
                BackgroundMaxInFlight = w.BackgroundMaxInFlight != 0 ? w.BackgroundMaxInFlight : null,
            }).ToList(),
        };

        // Atomic write (tmp + replace) so a crash mid-write can't leave a
        // half-serialised gateway.json behind.
        var tmp = path + ".tmp";
        // The inner scope disposes the stream before the swap, so the temp file is flushed and
        // closed when File.Replace or File.Move runs.
        await using (var fs = File.Create(tmp))
        {
            await JsonSerializer.SerializeAsync(fs, dto, JsonWriteOpts, ct).ConfigureAwait(false);
        }

        // File.Replace needs an existing destination, so the first save uses File.Move instead.
        // The null third argument means no backup file is kept.
        if (File.Exists(path))
        {
            File.Replace(tmp, path, null);
        }
        else
        {
            File.Move(tmp, path);
        }
    }

    /// <summary>
    /// Entries are trimmed and lower-cased, and only "interactive" and "background" are kept,
    /// without duplicates. A null entry becomes null and is filtered out. For example, ["
    /// Background", "BACKGROUND", "x"] yields ["background"]. An empty result returns null, the
    /// same as no list.
    /// </summary>
    private static IReadOnlyList<string>? NormalizeAccepts(List<string>? accepts)
    {
        if (accepts is not { Count: > 0 })
        {
            return null;
        }

        var list = accepts
            .Select(a => a?.Trim().ToLowerInvariant())
            .Where(a => a is "interactive" or "background")
            .Distinct()
            .ToList();
        return list.Count == 0 ? null : list;
    }

    /// <summary>
    /// Every property is nullable so that an absent key can be told apart from an explicit value
    /// and given its default in Load.
    /// </summary>
    private sealed class Dto
    {
        [JsonPropertyName("enabled")] public bool? Enabled { get; set; }
        [JsonPropertyName("health_check_seconds")] public int? HealthCheckSeconds { get; set; }
        [JsonPropertyName("failover_retries")] public int? FailoverRetries { get; set; }
        [JsonPropertyName("routing_strategy")] public string? RoutingStrategy { get; set; }
        [JsonPropertyName("circuit_breaker_threshold")] public int? CircuitBreakerThreshold { get; set; }
        [JsonPropertyName("circuit_breaker_cooldown_seconds")] public int? CircuitBreakerCooldownSeconds { get; set; }
        [JsonPropertyName("auto_discover_workers")] public bool? AutoDiscoverWorkers { get; set; }
        [JsonPropertyName("discovered_worker_token")] public string? DiscoveredWorkerToken { get; set; }
        [JsonPropertyName("worker_dns_name")] public string? WorkerDnsName { get; set; }
        [JsonPropertyName("worker_dns_port")] public int? WorkerDnsPort { get; set; }
        [JsonPropertyName("worker_dns_use_https")] public bool? WorkerDnsUseHttps { get; set; }
        [JsonPropertyName("allow_untrusted_worker_tls")] public bool? AllowUntrustedWorkerTls { get; set; }
        [JsonPropertyName("canary_percent")] public int? CanaryPercent { get; set; }
        [JsonPropertyName("workers")] public List<WorkerDto>? Workers { get; set; }
    }

    /// <summary>
    /// One entry of the workers array. Id and BaseUrl are nullable here, but Load keeps only
    /// entries where both are non-blank.
    /// </summary>
    private sealed class WorkerDto
    {
        [JsonPropertyName("id")] public string? Id { get; set; }
        [JsonPropertyName("base_url")] public string? BaseUrl { get; set; }
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("bearer_token")] public string? BearerToken { get; set; }
        [JsonPropertyName("weight")] public int? Weight { get; set; }
        [JsonPropertyName("max_in_flight")] public int? MaxInFlight { get; set; }
        [JsonPropertyName("canary")] public bool? Canary { get; set; }
        [JsonPropertyName("accepts")] public List<string>? Accepts { get; set; }
        [JsonPropertyName("background_max_in_flight")] public int? BackgroundMaxInFlight { get; set; }
    }
}
