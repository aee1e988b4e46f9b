/*
 * Turns a timestamp into short relative wording by measuring its age against the current or a
 * supplied UTC time, falling back to a local short date after 30 days.
 */
using System;

namespace GalteVex.V2.UI.Desktop.Library;

/// <summary>
/// Relative-time wording for Library rows.
/// </summary>
internal static class LibraryRelativeTime
{
    public static string Format(DateTimeOffset whenUtc)
    {
        return Format(whenUtc, DateTimeOffset.UtcNow);
    }

    public static string Format(DateTimeOffset whenUtc, DateTimeOffset nowUtc)
    {
        // An unset (default) timestamp yields an empty string.
        if (whenUtc == default)
            return string.Empty;

        var age = nowUtc - whenUtc;
        // Future timestamps are clamped to zero age, so they read "just now".
        if (age < TimeSpan.Zero)
            age = TimeSpan.Zero;

        if (age.TotalSeconds < 45)
            return "just now";
        if (age.TotalMinutes < 60)
        {
            // Rounding can reach 60, for example 59.6 minutes gives "60 min ago".
            int mins = Math.Max(1, (int)Math.Round(age.TotalMinutes));
            return $"{mins} min ago";
        }

        if (age.TotalHours < 24)
        {
            int hours = (int)Math.Floor(age.TotalHours);
            return $"{hours} h ago";
        }

        // Covers ages from 24 to under 48 hours.
        if (age.TotalDays < 2)
            return "yesterday";

        if (age.TotalDays < 30)
        {
            int days = (int)Math.Floor(age.TotalDays);
            return $"{days} days ago";
        }

        var local = whenUtc.ToLocalTime();
        // "d" is the current culture's short date pattern.
        return local.ToString("d");
    }
}
