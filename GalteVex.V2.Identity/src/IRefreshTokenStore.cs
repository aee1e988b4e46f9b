/*
 * Keeps refresh token records keyed by provider id; lookups may yield null, so callers need a
 * fallback.
 */
namespace GalteVex.V2.Identity;

public interface IRefreshTokenStore
{
    Task<RefreshTokenRecord?> GetAsync(string providerId, CancellationToken ct = default);
    Task SetAsync(string providerId, RefreshTokenRecord record, CancellationToken ct = default);
    Task RemoveAsync(string providerId, CancellationToken ct = default);
}
