using System;
using System.Threading;
using System.Threading.Tasks;
using GalteVex.V2.Core.Settings;

namespace GalteVex.V2.Core.Licensing;

/// <summary>
/// Desktop developer test seam: simulates a store purchase at a chosen tier so purchase flows can be
/// exercised without real store data. Only honored when the host reports
/// <see cref="IDeveloperModeDetector.IsDeveloperMode"/>.
/// </summary>
public sealed class SimulatedStoreLicenseService : ILicenseService
{
    /// <summary>
    /// Settings keys; the tier is stored as the enum name, as written by SimulatePurchaseAsync.
    /// </summary>
    public const string SimulateStorePurchaseKey = "Licensing.SimulateStorePurchase";
    public const string SimulatedTierKey = "Licensing.SimulatedTier";

    private readonly IAppSettingsStore _settings;
    private readonly IDeveloperModeDetector _dev;

    public SimulatedStoreLicenseService(IAppSettingsStore settings, IDeveloperModeDetector dev)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _dev = dev ?? throw new ArgumentNullException(nameof(dev));
    }

    public LicenseTier Tier
    {
        get
        {
            // Developer mode is checked on every read, so leaving it drops back to Free without
            // clearing settings.
            if (!_dev.IsDeveloperMode)
                return LicenseTier.Free;
            var simulated = _settings.Get<bool>(SimulateStorePurchaseKey, false);
            if (!simulated)
                return LicenseTier.Free;
            var tierText = _settings.Get<string>(SimulatedTierKey, string.Empty);
            if (string.IsNullOrEmpty(tierText))
                return LicenseTier.Free;
            // Parsing ignores case; unparsable text gives Free.
            return Enum.TryParse<LicenseTier>(tierText, ignoreCase: true, out var t) ? t : LicenseTier.Free;
        }
    }

    public Task<bool> HasFeatureAsync(string featureId, CancellationToken ct = default) =>
        Task.FromResult(Tier != LicenseTier.Free);

    public event EventHandler? Changed;

    /// <summary>
    /// Simulates a completed store purchase at <paramref name="tier"/>. Ignored (returns
    /// <see langword="false"/>) when not in developer mode, or when <paramref name="tier"/> is
    /// <see cref="LicenseTier.Free"/>.
    /// </summary>
    public async Task<bool> SimulatePurchaseAsync(LicenseTier tier, CancellationToken ct = default)
    {
        if (!_dev.IsDeveloperMode)
            return false;
        if (tier == LicenseTier.Free)
            return false;
        // The flag is written before the tier; a reader between the two writes finds an empty tier
        // and still gets Free.
        await _settings.SetAsync(SimulateStorePurchaseKey, true, ct).ConfigureAwait(false);
        await _settings.SetAsync(SimulatedTierKey, tier.ToString(), ct).ConfigureAwait(false);
        // Raised only after both settings are saved, so handlers read the new tier.
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>Clears any simulated purchase, so the service yields <see cref="LicenseTier.Free"/> again.</summary>
    public async Task ClearAsync(CancellationToken ct = default)
    {
        await _settings.SetAsync(SimulateStorePurchaseKey, false, ct).ConfigureAwait(false);
        // Resetting the tier too keeps a later flag-only write from reviving the old tier.
        await _settings.SetAsync(SimulatedTierKey, string.Empty, ct).ConfigureAwait(false);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>True when a simulated purchase is active in developer mode.</summary>
    public bool IsSimulationActive => _dev.IsDeveloperMode && Tier != LicenseTier.Free;
}
