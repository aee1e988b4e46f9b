/*
 * Decides whether a time-limited preview release may run, using the current time from a configured
 * HTTP endpoint instead of the local clock. VerifyStartupAsync reads the JSON reply with a size
 * limit, checks it, and stores the reported time together with a monotonic timestamp. It then
 * records an Ok, Expired or VerificationRequired status. TrustedUtcNow and IsExpired extend the
 * stored time by monotonic elapsed ticks, so they return null or false until a verification has
 * succeeded.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalteVex.V2.Labs;

public sealed class LabsReleaseGate : ILabsReleaseGate
{
    private readonly HttpClient _http;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<LabsReleaseGate> _log;
    /// <summary>
    /// Server-reported UTC time, paired with _timestampAtStart; it is null whenever no verification
    /// has succeeded, which makes TrustedUtcNow null.
    /// </summary>
    private DateTimeOffset? _trustedAtStart;
    private long _timestampAtStart;
    private readonly SemaphoreSlim _verifyGate = new(1, 1);

    public LabsReleaseGate(
        HttpClient http,
        LabsReleaseOptions options,
        TimeProvider? timeProvider = null,
        ILogger<LabsReleaseGate>? log = null)
    {
        options.Validate();

        _http = http;
        Options = options;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _log = log ?? NullLogger<LabsReleaseGate>.Instance;
    }

    public LabsReleaseStatus? StartupStatus { get; private set; }

    public LabsReleaseOptions Options { get; }

    /// <summary>
    /// Adds monotonic elapsed time to the stored server time, so changing the machine clock does
    /// not move it; for example, a server time of 10:00 read 90 seconds ago yields 10:01:30.
    /// </summary>
    public DateTimeOffset? TrustedUtcNow => _trustedAtStart is { } trustedAtStart
        ? trustedAtStart + _timeProvider.GetElapsedTime(_timestampAtStart, _timeProvider.GetTimestamp())
        : null;

    /// <summary>
    /// False rather than true while no trusted time exists; a time exactly equal to ExpiresUtc
    /// counts as expired.
    /// </summary>
    public bool IsExpired => TrustedUtcNow is { } trustedNow && trustedNow >= Options.ExpiresUtc;

    public async Task<LabsReleaseStatus> VerifyStartupAsync(CancellationToken ct = default)
    {
        // The linked source ends the request at VerificationTimeout or when the caller cancels,
        // whichever comes first.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutSource.CancelAfter(Options.VerificationTimeout);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, Options.TrustedTimeEndpoint);
            using var response = await _http.SendAsync(request, timeoutSource.Token).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
                return SetVerificationFailure("Trusted-time verification is unavailable.");

            var payload = await ReadTimeResponseAsync(response.Content, timeoutSource.Token).ConfigureAwait(false);

            // The nonce must be present, at most 128 characters long and free of control
            // characters; only its shape is checked here.
            if (payload is null ||
                payload.ServerUtc is null ||
                string.IsNullOrWhiteSpace(payload.Nonce) ||
                payload.Nonce.Length > 128 ||
                payload.Nonce.Any(char.IsControl))
            {
                return SetVerificationFailure("Trusted-time response is invalid.");
            }

            var trustedUtcNow = payload.ServerUtc.Value.ToUniversalTime();
            _trustedAtStart = trustedUtcNow;
            // The timestamp is taken right after the server time is stored, so elapsed ticks are
            // measured from this point.
            _timestampAtStart = _timeProvider.GetTimestamp();

            if (trustedUtcNow >= Options.ExpiresUtc)
            {
                StartupStatus = new LabsReleaseStatus(
                    LabsReleaseVerdict.Expired,
                    trustedUtcNow,
                    Options.ExpiresUtc,
                    "GalteVex Labs preview expired on " +
                    $"{Options.ExpiresUtc:yyyy-MM-dd} UTC.");

                _log.LogError(
                    "GalteVex Labs preview expired on {ExpiresUtc:yyyy-MM-dd} UTC; the trusted-time source reported the current time as {TrustedUtcNow:yyyy-MM-dd} UTC. This is an unsupported release; upgrade to a newer version.",
                    Options.ExpiresUtc,
                    trustedUtcNow);

                return StartupStatus;
            }

            StartupStatus = new LabsReleaseStatus(
                LabsReleaseVerdict.Ok,
                trustedUtcNow,
                Options.ExpiresUtc);

            return StartupStatus;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return SetVerificationFailure("Trusted-time verification timed out.");
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or IOException)
        {
            // Network, JSON and stream errors become a VerificationRequired status; other
            // exception types are not caught.
            return SetVerificationFailure("Trusted-time verification could not be completed.");
        }
    }

    private LabsReleaseStatus SetVerificationFailure(string reason)
    {
        // Clears any earlier trusted time, so a failed re-verification also makes TrustedUtcNow
        // null and IsExpired false.
        _trustedAtStart = null;
        StartupStatus = new LabsReleaseStatus(
            LabsReleaseVerdict.VerificationRequired,
            null,
            Options.ExpiresUtc,
            reason);

        return StartupStatus;
    }

    private static async Task<TimeResponse?> ReadTimeResponseAsync(HttpContent content, CancellationToken ct)
    {
        await using var stream = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // One byte beyond the 4096-byte limit lets an oversized body be detected without reading
        // all of it.
        var buffer = new byte[4097];
        var total = 0;

        while (total < buffer.Length)
        {
            var count = await stream.ReadAsync(buffer.AsMemory(total, buffer.Length - total), ct).ConfigureAwait(false);
            if (count == 0)
                break;

            total += count;
        }

        // Filling all 4097 bytes means the body exceeds 4096. Both this case and an empty body
        // surface as JsonException, which the caller turns into a failure status.
        if (total is 0 or > 4096)
            throw new JsonException("Trusted-time response was empty or too large.");

        return JsonSerializer.Deserialize<TimeResponse>(buffer.AsSpan(0, total));
    }

    /// <summary>
    /// Maps the server_utc and nonce JSON fields; a missing server_utc stays null and is rejected
    /// by the caller.
    /// </summary>
    private sealed record TimeResponse(
        [property: JsonPropertyName("server_utc")]
        DateTimeOffset? ServerUtc,
        [property: JsonPropertyName("nonce")]
        string Nonce);
}
