using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Engine.Backends;

/// <summary>
/// An Ollama-style engine the user runs themselves, at <see cref="OllamaOptions.BaseUrl"/>.
/// </summary>
public sealed class OllamaBackend : OllamaWireBackend
{
    private readonly OllamaOptions _options;

    public OllamaBackend(OllamaOptions options, HttpClient http, ILogger<OllamaBackend> log) : base(http, log)
    {
        _options = options;
    }

    public override string RuntimeId => "ollama";

    protected override string BaseUrl => _options.BaseUrl.TrimEnd('/');
}
