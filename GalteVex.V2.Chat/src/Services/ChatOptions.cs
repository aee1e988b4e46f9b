using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Chat.Services;

/// <summary>
/// Configuration for the AI Rapid chat Server connection:
/// <c>ServerUrl</c> plus a build-time <c>AppId</c> stamp.
/// </summary>
public sealed class ChatOptions
{
    /// <summary>Base URL for the chat API on the AI Rapid Server.</summary>
    public string ServerUrl { get; set; }
        = "http://localhost:46561/tallelia/api/chat";

    /// <summary>
    /// The stable application identity this Client stamps onto every request
    /// (sent as the <c>X-App-Id</c> header and as the <c>appId</c> body field),
    /// identifying which Client an upload or chat request came from. Compiled
    /// at each build from the head's csproj <c>AppId</c> MSBuild property via
    /// <c>ChatBuildMetadata</c> (a <c>[Chat]</c> assembly attribute) unless
    /// appsettings explicitly overrides.
    /// </summary>
    public string AppId { get; set; } = string.Empty;
}
