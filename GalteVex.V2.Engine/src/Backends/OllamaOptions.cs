namespace GalteVex.V2.Engine.Backends;

/// <summary>
/// Where an external, user-run Ollama-style engine listens.
/// </summary>
public sealed class OllamaOptions
{
    public string BaseUrl { get; init; } = "http://127.0.0.1:11434";
}
