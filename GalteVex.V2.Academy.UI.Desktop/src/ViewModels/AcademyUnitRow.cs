namespace GalteVex.V2.Academy.UI.Desktop.ViewModels;

/// <summary>A unit of a course as served to the learner's age group.</summary>
public sealed record AcademyUnitRow(string Title, IReadOnlyList<AcademyLessonRow> Lessons, string? RemainingTimeDisplay)
{
    public string ProgressDisplay => $"{Lessons.Count(l => l.Completed)} / {Lessons.Count}";
}
