/*
 * Buffers telemetry events as JSON lines and ships them to the events endpoint in batches, one
 * POST per pending buffer file. TrackAsync appends an event when telemetry consent is on and then
 * starts a detached flush; a loop started in the constructor also flushes every FlushInterval
 * until the lifetime token is cancelled. FlushAsync runs one at a time behind a one-slot
 * semaphore, converts each snapshot file's events to the flattened wire shape, signs the body and
 * deletes the file's lines only after a success status. A rejection or error pauses flushing for
 * 30 seconds through _nextRetryUtc.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalteVex.V2.Telemetry.Buffer;
using GalteVex.V2.Core.Telemetry;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Telemetry.Client;

/// <summary>
/// Settings read by the telemetry client, the error reporter and the link decorator; a null or
/// empty endpoint stops sending of that kind, though events are still buffered by TrackAsync.
/// </summary>
public sealed class TelemetryOptions
{
    public string? EventsEndpoint { get; init; }
    public string? ErrorsEndpoint { get; init; }
    public string? SignatureKey { get; init; }

    public string AppId { get; init; } = string.Empty;
    public string AppVersion { get; init; } = "0.0.0";
    public string Channel { get; init; } = "stable";
    public TelemetryPlatform Platform { get; init; } = new();
    public TimeSpan FlushInterval { get; init; } = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Called last in AddAuthHeaders, after the app and signature headers are added, to adjust each
    /// events request; the error reporter does not call it.
    /// </summary>
    public Action<HttpRequestMessage>? DecorateRequest { get; init; }
}

public sealed class CloudflareTelemetryClient : ITelemetryClient
{
    private readonly TelemetryOptions _options;
    private readonly ITelemetryConsentService _consent;
    private readonly IInstallIdProvider _installId;
    private readonly IMachineIdProvider _machineId;
    private readonly JsonlEventBuffer _buffer;
    private readonly HttpClient _http;
    private readonly ILogger<CloudflareTelemetryClient> _log;

    /// <summary>
    /// One id per client instance, shared by every event it tracks; the "N" format gives 32 hex
    /// digits without hyphens.
    /// </summary>
    private readonly string _sessionId = Guid.NewGuid().ToString("N");
    private readonly SemaphoreSlim _flushGate = new(1, 1);
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Earliest time the next flush may run; MinValue means no back-off. It is moved 30 seconds
    /// ahead after a failure and reset after each successful send.
    /// </summary>
    private DateTime _nextRetryUtc = DateTime.MinValue;

    public CloudflareTelemetryClient(
        TelemetryOptions options,
        ITelemetryConsentService consent,
        IInstallIdProvider installId,
        IMachineIdProvider machineId,
        JsonlEventBuffer buffer,
        HttpClient http,
        ILogger<CloudflareTelemetryClient> log)
    {
        _options = options;
        _consent = consent;
        _installId = installId;
        _machineId = machineId;
        _buffer = buffer;
        _http = http;
        _log = log;

        // Fire-and-forget background flush loop.
        _ = Task.Run(FlushLoopAsync);
    }

    public async Task TrackAsync(string eventName, IReadOnlyDictionary<string, object?>? data = null, CancellationToken ct = default)
    {
        if (!_consent.TelemetryEnabled)
            return;

        var evt = new TelemetryEvent
        {
            Event = eventName,
            Timestamp = DateTime.UtcNow,
            App = new TelemetryApp { Id = _options.AppId, Version = _options.AppVersion, Channel = _options.Channel },
            Platform = _options.Platform,
            Install = string.IsNullOrWhiteSpace(_installId.CombinedId) ? _installId.GenericId : _installId.CombinedId,
            Session = _sessionId,
            Locale = CultureInfo.CurrentUICulture.Name,
            Data = data ?? new Dictionary<string, object?>()
        };

        await _buffer.EnqueueAsync(evt, ct);
        // The flush runs detached with no cancellation and swallowed exceptions, so TrackAsync
        // returns after the enqueue without waiting on the network; the gate and back-off checks
        // inside FlushAsync keep these calls from piling up sends.
        _ = Task.Run(async () => { try { await FlushAsync(CancellationToken.None); } catch { } });
    }

    /// <summary>
    /// Returns without sending when consent is off, no endpoint is set, or the back-off window is
    /// still open.
    /// </summary>
    public async Task FlushAsync(CancellationToken ct = default)
    {
        if (!_consent.TelemetryEnabled || string.IsNullOrEmpty(_options.EventsEndpoint))
            return;

        if (DateTime.UtcNow < _nextRetryUtc)
            return;

        await _flushGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again under the gate because the flush that held it may have just failed and
            // set the back-off.
            if (DateTime.UtcNow < _nextRetryUtc)
                return;

            var pendingFiles = await _buffer.SnapshotPendingFilesAsync(ct);
            foreach (var file in pendingFiles)
            {
                try
                {
                    var lines = await File.ReadAllLinesAsync(file, ct);
                    if (lines.Length == 0)
                    {
                        await _buffer.DeleteAsync(file, lines.Length, ct);
                        continue;
                    }

                    var workerEvents = new List<object>(lines.Length);
                    // Blank lines are skipped here but still counted in lines.Length, which is the
                    // count later passed to DeleteAsync.
                    foreach (var line in lines.Where(l => !string.IsNullOrWhiteSpace(l)))
                    {
                        // A malformed line is skipped, so the same file cannot stop the files
                        // behind it on every retry.
                        TelemetryEvent? evt;
                        try { evt = JsonSerializer.Deserialize<TelemetryEvent>(line, JsonOpts); }
                        catch (JsonException) { continue; }
                        if (evt is not null)
                            workerEvents.Add(ToWorkerEvent(evt));
                    }

                    // When every line was blank, malformed or null JSON, the file is deleted
                    // without a send so it is not reread on each flush.
                    if (workerEvents.Count == 0)
                    {
                        await _buffer.DeleteAsync(file, lines.Length, ct);
                        continue;
                    }

                    var payload = JsonSerializer.Serialize(workerEvents, JsonOpts);

                    using var req = new HttpRequestMessage(HttpMethod.Post, _options.EventsEndpoint)
                    {
                        Content = new StringContent(payload, Encoding.UTF8, "application/json")
                    };
                    AddAuthHeaders(req, payload, _options.AppId);

                    var response = await _http.SendAsync(req, ct);
                    if (response.IsSuccessStatusCode)
                    {
                        // The sent lines are dropped only after a success status, so a failed send
                        // is repeated in full; lines appended meanwhile stay for the next flush.
                        await _buffer.DeleteAsync(file, lines.Length, ct);
                        _nextRetryUtc = DateTime.MinValue;
                        continue;
                    }

                    // After a rejection the loop stops and later files wait; a rejection at time T
                    // makes every flush return early until T plus 30 seconds.
                    _nextRetryUtc = DateTime.UtcNow.AddSeconds(30);
                    _log.LogWarning("Telemetry flush rejected {Status} for {File}", (int)response.StatusCode, Path.GetFileName(file));
                    break;
                }
                catch (Exception ex)
                {
                    // Read and send exceptions also back off 30 seconds and stop at this file; its
                    // lines stay in the buffer for a later flush.
                    _nextRetryUtc = DateTime.UtcNow.AddSeconds(30);
                    _log.LogDebug(ex, "Telemetry flush failed for {File}; will retry next cycle", Path.GetFileName(file));
                    break;
                }
            }
        }
        finally
        {
            _flushGate.Release();
        }
    }

    // Flattened to the shape the events endpoint reads; the timestamp goes out
    // as Unix milliseconds under `timestampMs`, and machineId rides in the body.
    private object ToWorkerEvent(TelemetryEvent evt) => new
    {
        installId = evt.Install,
        machineId = _machineId.MachineId,
        appId = evt.App.Id,
        appVersion = evt.App.Version,
        channel = evt.App.Channel,
        platform = evt.Platform.Os + "/" + evt.Platform.Arch,
        locale = evt.Locale,
        sessionId = evt.Session,
        timestampMs = new DateTimeOffset(evt.Timestamp).ToUnixTimeMilliseconds(),
        eventName = evt.Event,
        data = evt.Data
    };

    /// <summary>
    /// The signature is computed from payload before DecorateRequest runs, so a hook that replaces
    /// the content sends a body the signature does not cover.
    /// </summary>
    private void AddAuthHeaders(HttpRequestMessage req, string payload, string appId)
    {
        // X-GalteVex-App names the sending app; X-GalteVex-Sig, when a key is
        // configured, is an HMAC-SHA256 of the body.
        req.Headers.TryAddWithoutValidation("X-GalteVex-App", appId);

        if (!string.IsNullOrEmpty(_options.SignatureKey))
        {
            string sig = Sign(payload, _options.SignatureKey);
            req.Headers.TryAddWithoutValidation("X-GalteVex-Sig", sig);
        }

        _options.DecorateRequest?.Invoke(req);
    }

    private async Task FlushLoopAsync()
    {
        while (!_lifetime.IsCancellationRequested)
        {
            try
            {
                // The delay comes first, so the first periodic flush happens one FlushInterval
                // after construction; cancelling _lifetime ends the delay with
                // OperationCanceledException, which exits the loop.
                await Task.Delay(_options.FlushInterval, _lifetime.Token).ConfigureAwait(false);
                await FlushAsync(_lifetime.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "Periodic telemetry flush failed");
            }
        }
    }

    /// <summary>
    /// Same signing as the error reporter: HMAC-SHA256 keyed by the UTF-8 key, hex-encoded in
    /// uppercase.
    /// </summary>
    private static string Sign(string payload, string key)
    {
        using var hmac = new System.Security.Cryptography.HMACSHA256(Encoding.UTF8.GetBytes(key));
        var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads; the same options parse
    /// buffered lines and serialise the outgoing batch.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);
}
