using GalteVex.V2.Academy.Curriculum;

namespace GalteVex.V2.Academy.UI.Desktop.ViewModels;

/// <summary>A lesson in the recommended list or a course's unit; the parameter of OpenLessonCommand.</summary>
public sealed record AcademyLessonRow(AcademyCourse Course, AcademyUnit Unit, AcademyLessonRef Lesson, bool Completed)
{
    public string QualifiedId => AcademyCurriculum.QualifiedLessonId(Course, Unit, Lesson);

    public string Title => Lesson.Title;

    /// <summary>The other apps the lesson uses; Academy itself is not listed.</summary>
    public string AppsDisplay => string.Join(", ", Lesson.Apps
        .Where(a => !string.Equals(a, "academy", StringComparison.OrdinalIgnoreCase))
        .Select(a => AcademyAppDirectory.Find(a)?.DisplayName ?? a));

    public bool HasApps => AppsDisplay.Length > 0;
}
