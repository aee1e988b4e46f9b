using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Engine.Backends;

/// <summary>
/// Runtime <c>remote</c>: the hosted engine used when this app runs no local engine. Each call
/// carries the bearer token and who is asking (app, install, machine, region).
/// </summary>
public sealed class RemoteHttpBackend : OllamaWireBackend
{
    private readonly RemoteOptions _options;

    public RemoteHttpBackend(RemoteOptions options, HttpClient http, ILogger<RemoteHttpBackend> log) : base(http, log)
    {
        _options = options;
    }

    public override string RuntimeId => "remote";
    public string? Region => _options.Region;

    protected override string BaseUrl => _options.BaseUrl.TrimEnd('/');

    protected override void Decorate(HttpRequestMessage request, string baseUrl)
    {
        if (!string.IsNullOrEmpty(_options.BearerToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _options.BearerToken);
        foreach (var (name, value) in new[]
        {
            ("X-GalteVex-App-Id", _options.AppId), ("X-GalteVex-Install-Id", _options.InstallId),
            ("X-GalteVex-Machine-Id", _options.MachineId), ("X-GalteVex-Region", _options.Region),
        })
        {
            if (!string.IsNullOrEmpty(value)) request.Headers.TryAddWithoutValidation(name, value);
        }
    }
}
