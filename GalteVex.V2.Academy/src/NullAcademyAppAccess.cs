/*
 * Answers app queries from the static directory alone. Known ids get Unknown state with a null
 * final field, unknown ids get null, and both open requests always report false.
 */
namespace GalteVex.V2.Academy;

/// <summary>Fallback access. Never claims an app is installed.</summary>
public sealed class NullAcademyAppAccess : IAcademyAppAccess
{
    public Task<AcademyAppAvailability?> GetAsync(string contentAppId, CancellationToken ct = default)
    {
        var info = AcademyAppDirectory.Find(contentAppId);
        return Task.FromResult<AcademyAppAvailability?>(
            info is null ? null : new AcademyAppAvailability(info.ContentAppId, info.DisplayName, AcademyAppState.Unknown, null));
    }

    public Task<bool> TryOpenAsync(string contentAppId, CancellationToken ct = default) => Task.FromResult(false);

    public Task<bool> TryOpenStoreAsync(string contentAppId, CancellationToken ct = default) => Task.FromResult(false);
}
