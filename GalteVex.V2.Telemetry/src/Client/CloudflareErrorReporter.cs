/*
 * Logs an unhandled exception. Then, when error-reporting consent is on and an errors endpoint is
 * configured, it builds a redacted report, lets an optional confirmation hook veto it, and posts
 * it as JSON. The body is a one-element array holding the install and machine ids, the app and
 * platform fields, a Unix-millisecond timestamp and the redacted exception text. When a signature
 * key is set, the body is signed with HMAC-SHA256 and the hex digest travels in a header. Send
 * failures are logged as warnings and never rethrown to the caller.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalteVex.V2.Core.Telemetry;
using GalteVex.V2.Diagnostics.Logging;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Telemetry.Client;

// The redacted error report that can be shown to the user before it is sent.
public sealed class ErrorReportPreview
{
    public string ExceptionType { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public string StackTrace { get; init; } = string.Empty;
    public string? Context { get; init; }
}

public sealed class CloudflareErrorReporter : IErrorReporter
{
    private readonly TelemetryOptions _options;
    private readonly ITelemetryConsentService _consent;
    private readonly IInstallIdProvider _installId;
    private readonly IMachineIdProvider _machineId;
    private readonly HttpClient _http;
    private readonly ILogger<CloudflareErrorReporter> _log;

    public CloudflareErrorReporter(TelemetryOptions options, ITelemetryConsentService consent,
        IInstallIdProvider installId, IMachineIdProvider machineId, HttpClient http, ILogger<CloudflareErrorReporter> log)
    {
        _options = options;
        _consent = consent;
        _installId = installId;
        _machineId = machineId;
        _http = http;
        _log = log;
    }

    /// <summary>
    /// Optional hook that receives the redacted preview; returning false cancels the send. It runs
    /// only after the consent and endpoint checks pass, so it is not asked when reporting is off.
    /// </summary>
    public Func<ErrorReportPreview, CancellationToken, Task<bool>>? PreviewConfirm { get; set; }

    public async Task ReportAsync(Exception exception, string? context = null, CancellationToken ct = default)
    {
        // The local log entry is written before the consent check, so every reported exception is
        // logged even when nothing is sent.
        _log.LogError(exception, "Unhandled exception: {Context}", context);

        if (!_consent.ErrorReportingEnabled || string.IsNullOrEmpty(_options.ErrorsEndpoint))
            return;

        // Message, stack trace and context are redacted before they are shown or sent.
        var preview = new ErrorReportPreview
        {
            ExceptionType = exception.GetType().FullName ?? "Unknown",
            Message = RedactionEnricher.Redact(exception.Message),
            StackTrace = RedactionEnricher.Redact(exception.ToString()),
            Context = context is null ? null : RedactionEnricher.Redact(context),
        };

        // When a confirmation hook is set, the user sees the redacted report
        // first and may decline to send it.
        if (PreviewConfirm is not null && !await PreviewConfirm(preview, ct))
            return;

        var envelope = new[]
        {
            new
            {
                // Prefers the combined id and falls back to the generic id when the combined one
                // is null, empty or whitespace.
                installId = string.IsNullOrWhiteSpace(_installId.CombinedId) ? _installId.GenericId : _installId.CombinedId,
                machineId = _machineId.MachineId,
                appId = _options.AppId,
                appVersion = _options.AppVersion,
                platform = _options.Platform.Os + "/" + _options.Platform.Arch,
                timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                exceptionType = preview.ExceptionType,
                message = preview.Message,
                stackTrace = preview.StackTrace,
                context = new { preview.Context }
            }
        };

        // The signature below is computed over exactly this string, so the body sent must be this
        // payload unchanged.
        string payload = JsonSerializer.Serialize(envelope);

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _options.ErrorsEndpoint)
            {
                Content = new StringContent(payload, Encoding.UTF8, "application/json")
            };

            req.Headers.TryAddWithoutValidation("X-GalteVex-App", _options.AppId);

            if (!string.IsNullOrEmpty(_options.SignatureKey))
            {
                string sig = Sign(payload, _options.SignatureKey);
                req.Headers.TryAddWithoutValidation("X-GalteVex-Sig", sig);
            }

            // The response status is not examined; only exceptions thrown by the send, including
            // cancellation through ct, reach the catch below.
            await _http.SendAsync(req, ct);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Failed to post error report");
        }
    }

    /// <summary>
    /// Keys HMAC-SHA256 with the UTF-8 bytes of key and hashes the UTF-8 payload;
    /// Convert.ToHexString turns the 32-byte hash into 64 uppercase hex characters.
    /// </summary>
    private static string Sign(string payload, string key)
    {
        using var hmac = new System.Security.Cryptography.HMACSHA256(Encoding.UTF8.GetBytes(key));
        var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
        return Convert.ToHexString(hash);
    }
}
