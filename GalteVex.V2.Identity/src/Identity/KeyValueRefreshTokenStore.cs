using System.Text.Json;

namespace GalteVex.V2.Identity;

/// <summary>Refresh tokens kept in the token key-value store, one entry per provider.</summary>
public sealed class KeyValueRefreshTokenStore : IRefreshTokenStore
{
    private readonly ITokenKeyValueStore _store;

    public KeyValueRefreshTokenStore(ITokenKeyValueStore store) => _store = store;

    public async Task<RefreshTokenRecord?> GetAsync(string providerId, CancellationToken ct = default)
        => await _store.GetAsync(Key(providerId), ct).ConfigureAwait(false) is { } json
            ? JsonSerializer.Deserialize<RefreshTokenRecord>(json)
            : null;

    public Task SetAsync(string providerId, RefreshTokenRecord record, CancellationToken ct = default)
        => _store.SetAsync(Key(providerId), JsonSerializer.Serialize(record), ct);

    public Task RemoveAsync(string providerId, CancellationToken ct = default) => _store.RemoveAsync(Key(providerId), ct);

    private static string Key(string providerId) => "refresh:" + providerId;
}
