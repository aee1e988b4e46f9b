namespace GalteVex.V2.Identity;

public sealed record RefreshTokenRecord(string RefreshToken, DateTimeOffset SavedUtc);
