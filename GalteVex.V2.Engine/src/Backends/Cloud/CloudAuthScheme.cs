namespace GalteVex.V2.Engine.Backends.Cloud;

/// <summary>HTTP authentication scheme used by a cloud provider.</summary>
public enum CloudAuthScheme
{
    /// <summary>Standard OAuth2 Bearer token: <c>Authorization: Bearer {key}</c></summary>
    Bearer,
    /// <summary>Azure OpenAI: <c>api-key: {key}</c> header</summary>
    AzureApiKey,
    /// <summary>Anthropic native: <c>x-api-key: {key}</c> + <c>anthropic-version</c></summary>
    AnthropicApiKey,
    /// <summary>Google Gemini: API key passed as <c>?key={key}</c> query parameter</summary>
    QueryStringKey,
    /// <summary>No authentication required (local providers like Ollama/LM Studio)</summary>
    None,
}
