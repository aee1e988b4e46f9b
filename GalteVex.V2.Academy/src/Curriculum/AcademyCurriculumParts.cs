using System.Collections.Generic;

namespace GalteVex.V2.Academy.Curriculum;

/// <summary>One age band in the progression (grade bands, not ML).</summary>
public sealed record AcademyBand(
    string Id,
    string Name,
    string Ages,
    bool AdultGuidance,
    int Order);

/// <summary>Platform lesson declared in a unit.</summary>
public sealed record AcademyLessonRef(
    string Id,
    int Order,
    string Title,
    IReadOnlyList<string> TopicTags,
    IReadOnlyList<string> Apps,
    int MinDepth = 1);

/// <summary>Map node; lessons use <see cref="AcademyLessonRef"/>; units can celebrate.</summary>
public sealed record AcademyUnit(
    string Id,
    int Order,
    string Title,
    bool Celebration,
    IReadOnlyList<AcademyLessonRef> Lessons);
