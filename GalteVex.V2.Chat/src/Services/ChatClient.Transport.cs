using System.Net.Http;

namespace GalteVex.V2.Chat.Services;

/// <summary>Transport half of the chat client: sending, status checks, reading and URL forms.</summary>
public sealed partial class ChatClient
{
    /// <summary>Sends the request; a transport failure becomes an <see cref="AIChatException"/> without a status.</summary>
    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        try
        {
            return await _http.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new AIChatException($"AI Rapid is unreachable: {ex.Message}", null, ex);
        }
    }

    /// <summary>Throws an <see cref="AIChatException"/> carrying the status (and the reply text) for a non-success reply.</summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode) return;
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        throw new AIChatException(
            $"AI Rapid returned {(int)response.StatusCode} {response.ReasonPhrase}{(body.Length > 0 ? ": " + body : "")}",
            response.StatusCode);
    }

    /// <summary>Reads the reply body; an empty reply is an <see cref="AIChatException"/> without a status.</summary>
    private static async Task<string> ReadBodyAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return string.IsNullOrWhiteSpace(json) ? throw new AIChatException("AI Rapid returned an empty reply.", null) : json;
    }

    private static string AppendInstall(string url, string installId)
        => $"{url}{(url.Contains('?') ? '&' : '?')}installId={Uri.EscapeDataString(installId)}";

    /// <summary>http → ws, https → wss; the rest of the address stays.</summary>
    private static string ToWebSocketUrl(string url)
        => url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? "wss://" + url[8..]
            : url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? "ws://" + url[7..]
            : url;
}
