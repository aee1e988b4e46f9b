using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;

namespace GalteVex.V2.Capabilities;

/// <summary>
/// The <see cref="ICapabilityClient"/>: this app's own available providers answer first, then the
/// registered <see cref="ICapabilityRoute"/>s by <see cref="ICapabilityRoute.Order"/>. A match that
/// requires confirmation (e.g. starting another app) is never run by <see cref="InvokeAsync"/>;
/// the caller resolves it, asks the user, and runs <see cref="CapabilityRouteMatch.Invoke"/> itself.
/// </summary>
public sealed class CapabilityRouter : ICapabilityClient
{
    private readonly IServiceProvider _services;

    public CapabilityRouter(IServiceProvider services) => _services = services;

    public async Task<CapabilityResolution> ResolveAsync(string capabilityId, CancellationToken ct = default)
    {
        foreach (var provider in _services.GetServices<ICapabilityProvider>())
        {
            if (provider.CapabilityId != capabilityId) continue;
            if ((await provider.CheckAvailabilityAsync(ct).ConfigureAwait(false)).Available)
                return new CapabilityResolution(new CapabilityRouteMatch("local", string.Empty, string.Empty, false, provider.InvokeAsync), string.Empty);
        }

        foreach (var route in _services.GetServices<ICapabilityRoute>().OrderBy(r => r.Order))
        {
            if (await route.TryResolveAsync(capabilityId, ct).ConfigureAwait(false) is { } match)
                return new CapabilityResolution(match, string.Empty);
        }

        // Nothing can serve it: name an installed app that declares it, if any, as the hint.
        var hint = _services.GetService<ICapabilityCatalog>()?.ProvidersOf(capabilityId).FirstOrDefault()?.AppId;
        return new CapabilityResolution(null, hint ?? string.Empty);
    }

    public async IAsyncEnumerable<CapabilityChunk> InvokeAsync(CapabilityRequest request, [EnumeratorCancellation] CancellationToken ct = default)
    {
        var resolution = await ResolveAsync(request.CapabilityId, ct).ConfigureAwait(false);
        if (resolution.Match is not { } match)
        {
            yield return CapabilityChunk.Error("capability_unavailable", $"No app can serve '{request.CapabilityId}' now.");
            yield break;
        }
        if (match.RequiresConfirmation)
        {
            yield return CapabilityChunk.Error("confirmation_required", $"'{match.ProviderAppName}' must be started first; ask the user.");
            yield break;
        }
        await foreach (var chunk in match.Invoke(request, ct).ConfigureAwait(false))
            yield return chunk;
    }
}
