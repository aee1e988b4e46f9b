namespace GalteVex.V2.Academy.Curriculum;

/// <summary>The parsed <c>curriculum/en.json</c> — the ordered bands and courses. The airtight model again: one
/// authored curriculum, served to every band at a per-band depth; the band's vocabulary choice and spaced review live with
/// the app/store (by band <i>id</i>), never in this schema.</summary>
public sealed record AcademyCurriculum(
    int Version,
    IReadOnlyList<AcademyBand> Bands,
    IReadOnlyList<AcademyCourse> Courses)
{
    /// <summary>A band, by id.</summary>
    public AcademyBand Band(string bandId) => Bands.FirstOrDefault(b => string.Equals(b.Id, bandId, StringComparison.Ordinal));

    /// <summary>A course, by id.</summary>
    public AcademyCourse Course(string courseId) => Courses.FirstOrDefault(c => string.Equals(c.Id, courseId, StringComparison.Ordinal));

    /// <summary>The global lesson id <c>"&lt;course&gt;.&lt;unit&gt;.&lt;lesson&gt;"</c> — unique across the whole curriculum (the progress and bank key).</summary>
    public static string QualifiedLessonId(AcademyCourse course, AcademyUnit unit, AcademyLessonRef lesson) =>
        $"{course.Id}.{unit.Id}.{lesson.Id}";

    /// <summary>Resolve a global lesson id back to its course, unit and lesson (null if it doesn't exist).</summary>
    public (AcademyCourse Course, AcademyUnit Unit, AcademyLessonRef Lesson)? Resolve(string qualifiedLessonId)
    {
        foreach (var course in Courses)
        {
            // The trailing dot stops course "a" from matching ids of course "ab". A match doesn't
            // end the search, because dotted ids can let several courses share a prefix.
            if (!qualifiedLessonId.StartsWith(course.Id + ".", StringComparison.Ordinal)) continue;

            foreach (var unit in course.Units)
            {
                var prefix = course.Id + "." + unit.Id + ".";
                if (!qualifiedLessonId.StartsWith(prefix, StringComparison.Ordinal)) continue;

                // The rest after the prefix, dots included, is taken as the lesson id.
                var lessonId = qualifiedLessonId[prefix.Length..];
                var lesson = unit.Lessons.FirstOrDefault(l => string.Equals(l.Id, lessonId, StringComparison.Ordinal));
                // On a miss, later units and courses are still tried, so an id only fails after
                // every prefix is checked.
                if (lesson is not null) return (course, unit, lesson);
            }
        }
        return null;
    }

    /// <summary>Is this lesson served to a band, at that band's depth? 0 = nothing, 1 = just the unit's celebration (so an
    /// entry unit there, lesson-less, appears as the one celebration of that depth), 2 = the short lessons, 3 = everything.</summary>
    public bool IsServed(AcademyCourse course, AcademyUnit unit, AcademyLessonRef lesson, string bandId)
    {
        var depth = course.DepthFor(bandId);
        if (depth <= 0) return false;
        // At depth 1 the lesson's MinDepth is not consulted: every lesson of a celebration unit is
        // served, and none of any other unit.
        if (depth == 1) return unit.Celebration;
        // For example, depth 2 serves lessons with MinDepth up to 2.
        return lesson.MinDepth <= depth;
    }

    /// <summary>Every lesson a band is served, ordered by course then unit then lesson — the single source of truth for a
    /// band's path and counts (warmth, the lesson path, celebration completeness).</summary>
    public IEnumerable<(AcademyCourse Course, AcademyUnit Unit, AcademyLessonRef Lesson)> ServedLessons(string bandId)
    {
        // OrderBy is stable, so equal Order values keep their list order.
        foreach (var course in Courses.OrderBy(c => c.Order))
            foreach (var unit in course.Units.OrderBy(u => u.Order))
                foreach (var lesson in unit.Lessons.OrderBy(l => l.Order))
                    if (IsServed(course, unit, lesson, bandId)) yield return (course, unit, lesson);
    }
}
