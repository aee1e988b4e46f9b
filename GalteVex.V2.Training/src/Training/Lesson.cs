namespace GalteVex.V2.Training;

/// <summary>
/// One lesson of a pack. <see cref="Group"/> is the certificate group of a top-level lesson;
/// <see cref="Include"/> names another embedded pack whose lessons become children, with their
/// pages remapped through <see cref="PageMap"/>.
/// </summary>
public sealed class Lesson
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Group { get; set; } = "";
    public int GroupVersion { get; set; }
    public string? Include { get; set; }
    public Dictionary<string, string>? PageMap { get; set; }
    public List<Lesson> Children { get; set; } = new();
    public List<LessonStep> Steps { get; set; } = new();
}
