namespace GalteVex.V2.Engine.Backends.Shared;

using System.Net;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;

/// <summary>
/// Bounded retry policy for the idempotent AI Server read calls. Retries 502/503/504 and
/// transport exceptions with exponential backoff plus jitter, honoring Retry-After. Throws the
/// last transport exception on exhaustion; returns the last response for non-transient status so
/// callers keep their existing 4xx handling. Write calls (generate/load/unload) are NOT routed
/// through this — they may have started on the server.
/// </summary>
internal static class HttpResiliencePolicy
{
    /// <summary>
    /// Total tries including the first, so 3 means at most two retries.
    /// </summary>
    public const int DefaultMaxAttempts = 3;
    private static readonly TimeSpan BaseDelay = TimeSpan.FromMilliseconds(200);
    private static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(5);

    public static bool IsTransientStatus(HttpStatusCode code)
        => code is HttpStatusCode.BadGateway
                  or HttpStatusCode.ServiceUnavailable
                  or HttpStatusCode.GatewayTimeout;

    public static async Task<HttpResponseMessage> SendAsync(
        HttpClient http,
        Func<HttpRequestMessage> requestFactory,
        HttpCompletionOption completion,
        ILogger? log,
        CancellationToken ct,
        int maxAttempts = DefaultMaxAttempts)
    {
        HttpResponseMessage? resp = null;
        HttpRequestException? lastConnectError = null;
        // No exit condition here: every iteration either returns, throws, or waits and loops
        // again.
        for (int attempt = 1; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();

            try
            {
                // The factory builds a fresh request each attempt because a sent
                // HttpRequestMessage cannot be sent again.
                using var req = requestFactory();
                resp = await http.SendAsync(req, completion, ct).ConfigureAwait(false);
                // A response arrived, so an earlier transport error must not be rethrown if the
                // backoff wait is cancelled.
                lastConnectError = null;
                // On the last attempt even a 502/503/504 is returned, so callers see the status
                // instead of an exception.
                if (attempt >= maxAttempts || !IsTransientStatus(resp.StatusCode))
                {
                    return resp;
                }
                // fall through to backoff for transient status
            }
            catch (HttpRequestException ex) when (attempt < maxAttempts)
            {
                lastConnectError = ex; // retry on connect / transport failure
            }

            // Computed before disposing the response, because Retry-After is read from its
            // headers.
            TimeSpan delay = RetryDelay(resp, attempt);
            log?.LogDebug(
                "AI Server call transient failure ({Status}); retry {Attempt}/{Max} in {DelayMs}ms",
                resp is not null ? ((int)resp.StatusCode).ToString() : "connect", attempt, maxAttempts, (int)delay.TotalMilliseconds);

            // The transient response is discarded here; only the final attempt's response reaches
            // the caller.
            resp?.Dispose();
            resp = null;

            try
            {
                await Task.Delay(delay, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (lastConnectError is not null)
            {
                // Cancellation during the backoff wait drops the pending transport error;
                // surface the transport error like the exhaustion path so the caller sees a
                // deterministic HttpRequestException rather than a bare cancellation.
                throw lastConnectError;
            }
        }
    }

    private static TimeSpan RetryDelay(HttpResponseMessage? resp, int attempt)
    {
        RetryConditionHeaderValue? ra = resp?.Headers.RetryAfter;
        if (ra is not null)
        {
            // A zero Retry-After delta falls through to the date check and then to exponential
            // backoff.
            if (ra.Delta is { } delta && delta > TimeSpan.Zero)
            {
                return Cap(delta);
            }
            if (ra.Date is { } dateOffset)
            {
                TimeSpan until = dateOffset - DateTimeOffset.UtcNow;
                if (until > TimeSpan.Zero)
                {
                    return Cap(until);
                }
            }
        }
        // Attempt 1 waits 200 ms, attempt 2 waits 400 ms, each plus 0-99 ms jitter, capped at 5 s.
        double expo = BaseDelay.TotalMilliseconds * Math.Pow(2, attempt - 1);
        int jitter = Random.Shared.Next(0, 100);
        return Cap(TimeSpan.FromMilliseconds(expo + jitter));
    }

    private static TimeSpan Cap(TimeSpan t) => t > MaxDelay ? MaxDelay : t;
}
