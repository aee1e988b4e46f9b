using System.Net;
using AIAcademy.App;
using GalteVex.V2.Labs;

namespace AIAcademy.Tests.Base;

public class LabsGateTests
{
    private sealed class Handler(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => answer(request, ct);
    }

    private static LabsReleaseGate Gate(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> answer)
        => new(new HttpClient(new Handler(answer)), AIAcademyLabsRelease.Options);

    [Fact]
    public async Task Real_current_time_is_past_expiry()
    {
        var gate = Gate((_, _) => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent($$"""{"server_utc":"{{DateTimeOffset.UtcNow:O}}","nonce":"{{Guid.NewGuid():N}}"}""")
        }));

        var status = await gate.VerifyStartupAsync();

        Assert.Equal(LabsReleaseVerdict.Expired, status.Verdict);
        Assert.False(status.MayRun);
        Assert.True(gate.IsExpired);
    }
}
