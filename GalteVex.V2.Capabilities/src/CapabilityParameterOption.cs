using GalteVex.V2.Core.Licensing;

namespace GalteVex.V2.Capabilities;

/// <summary>
/// One selectable value of a capability parameter. RequiredTier names the license tier
/// the value needs; Extra carries host-defined keys.
/// </summary>
public sealed record CapabilityParameterOption(
    string Value,
    string Label,
    string? Detail = null,
    LicenseTier RequiredTier = LicenseTier.Free,
    System.Collections.Generic.IReadOnlyDictionary<string, string>? Extra = null)
{
    /// <summary>
    /// Follows IsPaid(), so it is true for every tier that counts as paid, not one named tier.
    /// </summary>
    public bool RequiresPro => RequiredTier.IsPaid();
}
