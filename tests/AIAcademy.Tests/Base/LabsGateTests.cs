/*
 * Tests the Labs release gate's startup check, with the time reply answered by an HTTP handler. A
 * reply carrying the real current time yields Expired. A failed, slow or invalid reply yields
 * VerificationRequired, with no trusted time and no expiry recorded.
 */
using System.Net;
using AIAcademy.App;
using GalteVex.V2.Labs;
using Microsoft.Extensions.DependencyInjection;

namespace AIAcademy.Tests.Base;

public class LabsGateTests
{
    /// <summary>
    /// Builds the gate with the release's options but a chosen verification timeout, so the timeout
    /// case ends after 0.3 seconds instead of 8.
    /// </summary>
    private static LabsReleaseGate Gate(Func<CancellationToken, Task<HttpResponseMessage>> answer, double timeoutSeconds = 8)
        => new(new HttpClient(new AppComposition.Handler((_, ct) => answer(ct))), AIAcademyLabsRelease.Options with { VerificationTimeout = TimeSpan.FromSeconds(timeoutSeconds) });

    private static HttpResponseMessage Reply(string json) => new(HttpStatusCode.OK) { Content = new StringContent(json) };

    [Fact]
    public async Task Real_current_time_is_past_expiry()
    {
        // The gate comes from the same registration the app uses; the named "LabsReleaseGate"
        // client's handler is replaced to answer with the current UTC time and a fresh nonce.
        var services = new ServiceCollection().AddGalteVexLabs(AIAcademyLabsRelease.Options);
        services.AddHttpClient("LabsReleaseGate").ConfigurePrimaryHttpMessageHandler(() => new AppComposition.Handler((_, _) =>
            Task.FromResult(Reply($$"""{"server_utc":"{{DateTimeOffset.UtcNow:O}}","nonce":"{{Guid.NewGuid():N}}"}"""))));
        var gate = services.BuildServiceProvider().GetRequiredService<ILabsReleaseGate>();

        var status = await gate.VerifyStartupAsync();

        // Against the real clock the release counts as expired, so MayRun is false.
        Assert.Equal(LabsReleaseVerdict.Expired, status.Verdict);
        Assert.False(status.MayRun);
        Assert.True(gate.IsExpired);
    }

    [Theory]
    [InlineData("http-error", "unavailable")]
    [InlineData("timeout", "timed out")]
    [InlineData("invalid-reply", "invalid")]
    public async Task Unverifiable_time_requires_verification(string failure, string reason)
    {
        var gate = Gate(async ct =>
        {
            // Waits until the gate cancels the request, which the 0.3-second timeout triggers.
            if (failure == "timeout") await Task.Delay(Timeout.Infinite, ct);
            return failure == "http-error"
                ? new HttpResponseMessage(HttpStatusCode.ServiceUnavailable)
                : Reply($$"""{"server_utc":"{{DateTimeOffset.UtcNow:O}}","nonce":""}""");
        }, failure == "timeout" ? 0.3 : 8);

        var status = await gate.VerifyStartupAsync();

        Assert.Equal(LabsReleaseVerdict.VerificationRequired, status.Verdict);
        Assert.Contains(reason, status.Reason);
        // After a failed check no server time is held, and IsExpired stays false.
        Assert.Null(gate.TrustedUtcNow);
        Assert.False(gate.IsExpired);
    }
}
