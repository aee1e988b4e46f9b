/*
 * Turns free-form tier text into a LicenseTier, or null when the text is blank or not recognised.
 */
using System;

namespace GalteVex.V2.Core.Licensing;

public static class LicenseTierMapper
{
    public static LicenseTier? Map(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // Underscores and hyphens are stripped and case is folded, so "Pro_Annual" becomes
        // "proannual" and maps to ProAnnual, and a bare "pro" counts as monthly.
        var normalized = value.Replace("_", "", StringComparison.Ordinal).Replace("-", "", StringComparison.Ordinal).ToLowerInvariant();
        return normalized switch
        {
            "promonthly" or "pro" => LicenseTier.ProMonthly,
            "proannual" => LicenseTier.ProAnnual,
            "procommercialmonthly" => LicenseTier.ProCommercialMonthly,
            "procommercialannual" => LicenseTier.ProCommercialAnnual,
            "enterprise" => LicenseTier.Enterprise,
            _ => null
        };
    }
}
