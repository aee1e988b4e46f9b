/*
 * Estimates lesson time from a median per band and turns a minute count into a rounded phrase such
 * as "about 45 min" or "about 2 h 30 min".
 */
namespace GalteVex.V2.Academy;

/// <summary>Per-band lesson duration estimates.</summary>
public static class AcademyDurations
{
    public const int DefaultLessonMinutes = 14;

    private static readonly Dictionary<string, int> MedianMinutesByBand = new(StringComparer.OrdinalIgnoreCase)
    {
        ["explorers"] = 6,
        ["discoverers"] = 11,
        ["creators"] = 13,
        ["pioneers"] = 18,
        ["builders"] = 18,
        ["lifelong"] = 15
    };

    public static int LessonMinutes(string? bandId) =>
        bandId is not null && MedianMinutesByBand.TryGetValue(bandId, out var m) ? m : DefaultLessonMinutes;

    public static int TotalMinutes(string? bandId, int lessonCount) => Math.Max(0, lessonCount) * LessonMinutes(bandId);

    public static string? Describe(int minutes)
    {
        if (minutes <= 0)
        {
            return null;
        }

        if (minutes < 60)
        {
            // Rounds to the nearest 5 with a floor of 5. For example, 2 gives 5, 12 gives 10, and
            // 58 gives 60, which prints "about 60 min".
            var rounded = Math.Max(5, (int)(Math.Round(minutes / 5.0) * 5));
            return $"about {rounded} min";
        }

        var hours = minutes / 60;
        var rem = (int)(Math.Round((minutes % 60) / 5.0) * 5);
        // The remainder can round up to 60. For example, at 118 minutes the hour is 1 and 58
        // rounds to 60, so the remainder carries into the hour and the result is "about 2 h".
        if (rem >= 60)
        {
            hours++;
            rem = 0;
        }

        return rem == 0 ? $"about {hours} h" : $"about {hours} h {rem} min";
    }

    public static string? DescribeLessons(string? bandId, int lessonCount) => Describe(TotalMinutes(bandId, lessonCount));
}
