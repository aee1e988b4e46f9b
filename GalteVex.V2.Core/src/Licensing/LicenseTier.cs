using System.Text.Json.Serialization;

namespace GalteVex.V2.Core.Licensing;

/// <summary>
/// Tier for an GalteVex v2 license. Ordered from least to most permissive.
/// Pro-Personal is single-user, hobby/personal use only (monthly or annual).
/// Pro (commercial) is multi-user, business use.
/// Enterprise is unlimited non-technical users + data-residency guarantees.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum LicenseTier
{
    /// <summary>
    /// Declaration order is the ranking CompositeLicenseService uses, so insert new tiers by
    /// permissiveness. Names are the JSON form, so renaming breaks stored values.
    /// </summary>
    Free,
    ProMonthly,                // Pro-Personal — 1 user, personal/dev use only
    ProAnnual,                 // Pro-Personal — 1 user, personal/dev use only
    ProCommercialMonthly,      // Pro — unlimited business users
    ProCommercialAnnual,       // Pro — unlimited business users
    Enterprise                 // unlimited + data residency
}

public static class LicenseTierExtensions
{
    /// <summary>
    /// Anything other than Free counts as paid, including undefined values.
    /// </summary>
    public static bool IsPaid(this LicenseTier t) => t != LicenseTier.Free;
    public static bool IsMonthly(this LicenseTier t) =>
        t == LicenseTier.ProMonthly || t == LicenseTier.ProCommercialMonthly;
    public static bool IsAnnual(this LicenseTier t) =>
        t == LicenseTier.ProAnnual || t == LicenseTier.ProCommercialAnnual;
    /// <summary>
    /// Enterprise is commercial but neither monthly nor annual, so IsMonthly and IsAnnual are both
    /// false for it.
    /// </summary>
    public static bool IsCommercialUse(this LicenseTier t) =>
        t == LicenseTier.ProCommercialMonthly || t == LicenseTier.ProCommercialAnnual ||
        t == LicenseTier.Enterprise;
    public static bool IsPersonalUse(this LicenseTier t) =>
        t == LicenseTier.ProMonthly || t == LicenseTier.ProAnnual;

    /// <summary>
    /// Undefined values fall back to ToString, which yields the number.
    /// </summary>
    public static string DisplayName(this LicenseTier t) => t switch
    {
        LicenseTier.Free                 => "Free",
        LicenseTier.ProMonthly           => "Pro Personal (Monthly)",
        LicenseTier.ProAnnual            => "Pro Personal (Annual)",
        LicenseTier.ProCommercialMonthly => "Pro Commercial (Monthly)",
        LicenseTier.ProCommercialAnnual  => "Pro Commercial (Annual)",
        LicenseTier.Enterprise           => "Enterprise",
        _                                => t.ToString(),
    };
}
