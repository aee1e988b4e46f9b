namespace GalteVex.V2.Academy.UI.Desktop.ViewModels;

/// <summary>A course as served to the learner's age group, with its units and progress.</summary>
public sealed record AcademyCourseRow(string Title, string Summary, IReadOnlyList<AcademyUnitRow> Units, string? TimeDisplay)
{
    private int Done => Units.Sum(u => u.Lessons.Count(l => l.Completed));

    private int Total => Units.Sum(u => u.Lessons.Count);

    public bool IsFinished => Total > 0 && Done == Total;

    public bool IsStarted => Done > 0;

    public string ProgressDisplay => $"{Done} of {Total} lessons";

    public string ProgressPercentDisplay => Total == 0 ? "0%" : $"{100 * Done / Total}%";
}
