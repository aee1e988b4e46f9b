/*
 * Lists the fixed set of cloud chat providers and looks one up by runtime id. Each entry holds a
 * runtime id, display name, default base URL and auth scheme, plus any wire quirks. Nine of the
 * twelve entries use a bearer token and need nothing else. Two entries are marked not
 * OpenAI-compatible and change the chat path, the auth scheme or the headers.
 */
namespace GalteVex.V2.Engine.Backends.Cloud;

/// <summary>
/// The built-in cloud providers. A user-set base URL in the provider's credential overrides the
/// default here (Azure has none: every Azure resource has its own address).
/// </summary>
public static class CloudProviderCatalog
{
    /// <summary>
    /// Built once as a static list. The Azure entry has an empty default base URL and sets
    /// RequiresDeployment, so its address must come from the credential. Only the Anthropic entry
    /// overrides the chat path and adds a fixed version header. Gemini sends its key in the query
    /// string.
    /// </summary>
    public static IReadOnlyList<CloudProviderDefinition> All { get; } =
    [
        new() { RuntimeId = "cloud-openai", DisplayName = "OpenAI", DefaultBaseUrl = "https://api.openai.com/v1", AuthScheme = CloudAuthScheme.Bearer },
        new() { RuntimeId = "cloud-azure-openai", DisplayName = "Azure OpenAI", DefaultBaseUrl = "", AuthScheme = CloudAuthScheme.AzureApiKey, RequiresDeployment = true },
        new()
        {
            RuntimeId = "cloud-anthropic", DisplayName = "Anthropic", DefaultBaseUrl = "https://api.anthropic.com/v1",
            AuthScheme = CloudAuthScheme.AnthropicApiKey, ChatCompletionsPath = "/messages", IsOpenAiCompatible = false,
            DefaultHeaders = new Dictionary<string, string> { ["anthropic-version"] = "2023-06-01" },
        },
        new()
        {
            RuntimeId = "cloud-gemini", DisplayName = "Google Gemini", DefaultBaseUrl = "https://generativelanguage.googleapis.com/v1beta",
            AuthScheme = CloudAuthScheme.QueryStringKey, IsOpenAiCompatible = false,
        },
        new() { RuntimeId = "cloud-github-models", DisplayName = "GitHub Models", DefaultBaseUrl = "https://models.inference.ai.azure.com", AuthScheme = CloudAuthScheme.Bearer },
        new() { RuntimeId = "cloud-groq", DisplayName = "Groq", DefaultBaseUrl = "https://api.groq.com/openai/v1", AuthScheme = CloudAuthScheme.Bearer },
        new() { RuntimeId = "cloud-mistral", DisplayName = "Mistral", DefaultBaseUrl = "https://api.mistral.ai/v1", AuthScheme = CloudAuthScheme.Bearer },
        new() { RuntimeId = "cloud-openrouter", DisplayName = "OpenRouter", DefaultBaseUrl = "https://openrouter.ai/api/v1", AuthScheme = CloudAuthScheme.Bearer },
        new() { RuntimeId = "cloud-deepseek", DisplayName = "DeepSeek", DefaultBaseUrl = "https://api.deepseek.com/v1", AuthScheme = CloudAuthScheme.Bearer },
        new() { RuntimeId = "cloud-xai", DisplayName = "xAI", DefaultBaseUrl = "https://api.x.ai/v1", AuthScheme = CloudAuthScheme.Bearer },
        new() { RuntimeId = "cloud-qwen", DisplayName = "Qwen", DefaultBaseUrl = "https://dashscope-intl.aliyuncs.com/compatible-mode/v1", AuthScheme = CloudAuthScheme.Bearer },
        new() { RuntimeId = "cloud-zhipu", DisplayName = "Zhipu AI", DefaultBaseUrl = "https://open.bigmodel.cn/api/paas/v4", AuthScheme = CloudAuthScheme.Bearer },
    ];

    /// <summary>
    /// Matches the runtime id ignoring case and returns the first hit, or null for an unknown id;
    /// the twelve ids are distinct, so at most one can match, e.g. "Cloud-Groq" finds the Groq
    /// entry.
    /// </summary>
    public static CloudProviderDefinition? Find(string runtimeId)
        => All.FirstOrDefault(d => string.Equals(d.RuntimeId, runtimeId, StringComparison.OrdinalIgnoreCase));
}
