/*
 * Async string key-value storage for token data; reads return a nullable string.
 */
namespace GalteVex.V2.Identity;

public interface ITokenKeyValueStore
{
    Task<string?> GetAsync(string key, CancellationToken ct = default);
    Task SetAsync(string key, string value, CancellationToken ct = default);
    Task RemoveAsync(string key, CancellationToken ct = default);
}
