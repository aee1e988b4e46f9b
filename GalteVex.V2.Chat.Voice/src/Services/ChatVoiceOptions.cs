namespace GalteVex.V2.Chat.Voice.Services;

/// <summary>
/// RegistrationBaseUrl is the base for attachment requests and is normalised to one trailing slash.
/// </summary>
public sealed class ChatVoiceOptions
{
    /// <summary>Cloudflare Worker origin (trailing slash optional).</summary>
    public string RegistrationBaseUrl { get; set; } = "https://registration.tordetia.com";

    /// <summary>Cloudflare direct STUN entry; override when self-hosting coturn.</summary>
    public string[] StunUrls { get; set; } = ["stun:stun.cloudflare.com:3478"];

    /// <summary>Enable TURN relay.</summary>
    public bool UseTurn { get; set; } = true;
}
