namespace GalteVex.V2.Core.Licensing;

/// <summary>
/// The app's licence tier and feature gate.
/// </summary>
public interface ILicenseService
{
    LicenseTier Tier { get; }

    Task<bool> HasFeatureAsync(string featureId, CancellationToken ct = default);

    /// <summary>Raised when the tier may have changed.</summary>
    event EventHandler Changed;
}
