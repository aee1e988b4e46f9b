using System.Globalization;

namespace GalteVex.V2.BackgroundWork;

public static class FileSuiteWorkPolicyStore
{
    /// <summary>
    /// A "HH:mm" (or "H:mm") local time of day, or null when the text is missing or not a valid
    /// time ("22:30" gives 22:30, "24:00" gives null).
    /// </summary>
    public static TimeSpan? ParseTimeOfDay(string? text)
        => TimeOnly.TryParseExact(text?.Trim(), ["HH:mm", "H:mm"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)
            ? time.ToTimeSpan()
            : null;
}
