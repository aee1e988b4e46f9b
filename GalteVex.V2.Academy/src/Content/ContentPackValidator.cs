using GalteVex.V2.Academy.Curriculum;

namespace GalteVex.V2.Academy.Content;

/// <summary>
/// Checks a lesson file against the curriculum and the closed vocabularies: the lesson id and band
/// must exist, every demo action must be one of <see cref="DemoStep.AllActions"/>, every quiz level
/// one of the <see cref="AcademyLevels"/>.
/// </summary>
public sealed class ContentPackValidator(ICurriculumProvider curriculum)
{
    private static readonly string[] Levels = [AcademyLevels.Foundation, AcademyLevels.Core, AcademyLevels.Stretch];

    /// <summary>The problems found; empty when the lesson is valid.</summary>
    public IReadOnlyList<string> Validate(LessonContent lesson)
    {
        var problems = new List<string>();
        var current = curriculum.Current;
        if (current.Resolve(lesson.LessonId) is null)
            problems.Add($"Unknown lesson '{lesson.LessonId}'.");
        if (lesson.Band is not null && current.Band(lesson.Band) is null)
            problems.Add($"Unknown band '{lesson.Band}'.");
        foreach (var activity in lesson.Activities ?? [])
            foreach (var step in activity.Steps ?? [])
                if (!DemoStep.AllActions.Contains(step.Action))
                    problems.Add($"Activity '{activity.Title}': unknown action '{step.Action}'.");
        foreach (var question in lesson.Quiz?.Questions ?? [])
            if (!Levels.Contains(question.Level))
                problems.Add($"Question '{question.Id}': unknown level '{question.Level}'.");
        return problems;
    }
}
