using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Core.Licensing;

/// <summary>
/// Merges multiple <see cref="ILicenseService"/> sources into one "best tier" view.
/// Used when a user has both a store subscription (Apple / Microsoft)
/// and a custom license key.
///
/// Composite tier = the highest-ranked tier across all sources.
/// Composite feature access = OR of all sources.
/// </summary>
public sealed class CompositeLicenseService : ILicenseService, IDisposable
{
    private readonly IReadOnlyList<ILicenseService> _inners;
    private readonly EventHandler _innerChanged;

    public CompositeLicenseService(IEnumerable<ILicenseService> inners)
    {
        _inners = new List<ILicenseService>(inners);
        // One shared delegate instance, so Dispose removes exactly the handler that was added. The
        // event is re-raised with this composite as sender.
        _innerChanged = (_, _) => Changed?.Invoke(this, EventArgs.Empty);
        foreach (var x in _inners) x.Changed += _innerChanged;
    }

    public LicenseTier Tier
    {
        get
        {
            var best = LicenseTier.Free;
            // Relies on declaration order, where a higher LicenseTier value is more permissive.
            // With no sources the result is Free.
            foreach (var x in _inners) if (x.Tier > best) best = x.Tier;
            return best;
        }
    }

    public async Task<bool> HasFeatureAsync(string featureId, CancellationToken ct = default)
    {
        // Sources are asked in order and the first true stops the loop. An exception from any
        // source propagates.
        foreach (var x in _inners)
            if (await x.HasFeatureAsync(featureId, ct).ConfigureAwait(false)) return true;
        return false;
    }

    public event EventHandler? Changed;

    public void Dispose() { foreach (var x in _inners) x.Changed -= _innerChanged; }
}
