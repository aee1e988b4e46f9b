namespace GalteVex.V2.Core.Providers;

/// <summary>
/// Secrets for cloud providers, keyed by runtime id.
/// </summary>
public interface IProviderCredentialStore
{
    Task<ProviderCredential?> GetAsync(string runtimeId, CancellationToken ct = default);

    Task SetAsync(string runtimeId, ProviderCredential credential, CancellationToken ct = default);

    Task RemoveAsync(string runtimeId, CancellationToken ct = default);

    Task<IReadOnlyList<string>> ListConfiguredAsync(CancellationToken ct = default);
}
