namespace CalriLio.Sdk.Identity;

/// <summary>An access token and the moment it expires.</summary>
public sealed record EntraTokenResponse(string AccessToken, DateTimeOffset ExpiresAt);
