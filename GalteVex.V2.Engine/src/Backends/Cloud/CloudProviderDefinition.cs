
namespace GalteVex.V2.Engine.Backends.Cloud;

/// <summary>
/// Static description of one built-in cloud provider: the defaults and header rules that
/// make a provider usable.
/// </summary>
public sealed record CloudProviderDefinition
{
    /// <summary>
    /// Catalog id of the provider, the value the gateway dispatches on.
    /// </summary>
    public required string RuntimeId { get; init; }

    /// <summary>UI display name, e.g. <c>OpenAI</c>, <c>Qwen</c>, <c>Zhipu AI</c>.</summary>
    public required string DisplayName { get; init; }

    /// <summary>
    /// Vendor base URL including the API version path (OpenAI: <c>.../v1</c>, Qwen: <c>.../v1</c>).
    /// </summary>
    public required string DefaultBaseUrl { get; init; }

    /// <summary>HTTP header convention used to authenticate the vendor API key.</summary>
    public required CloudAuthScheme AuthScheme { get; init; }

    /// <summary>
    /// Path appended to the client base URL; defaults to <c>/chat/completions</c>.
    /// </summary>
    public string ChatCompletionsPath { get; init; } = "/chat/completions";

    /// <summary>UI "Get key" link. Empty when the vendor has no stable doc URL we pin to.</summary>
    public string ApiKeyDocsUrl { get; init; } = "";

    /// <summary>
    /// True for OpenAI-wire-compatible clouds; false for vendors with their own protocol.
    /// </summary>
    public bool IsOpenAiCompatible { get; init; } = true;

    /// <summary>
    /// True when the request <c>model</c> is not a fixed catalog model but a user-defined object
    /// the vendor binds to real weights behind the scenes, such as an Azure OpenAI <c>deployment</c>.
    /// False by default.
    /// </summary>
    public bool RequiresDeployment { get; init; }

    /// <summary>
    /// Fixed vendor-required headers every client of the provider sends.
    /// Anthropic: <c>anthropic-version</c>.
    /// </summary>
    public IReadOnlyDictionary<string, string> DefaultHeaders { get; init; }
        = new Dictionary<string, string>();
}
