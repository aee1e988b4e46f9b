namespace GalteVex.V2.Training;

/// <summary>
/// A step's button: <see cref="Kind"/> is one of <see cref="LessonInteractionKinds"/>; navigate and
/// highlight use <see cref="Page"/>/<see cref="Control"/>, autofill <see cref="VmKey"/>/
/// <see cref="Property"/>/<see cref="Value"/>, opendoc <see cref="Doc"/>.
/// </summary>
public sealed class LessonInteraction
{
    public string? Kind { get; set; }
    public string? Label { get; set; }
    public string? Page { get; set; }
    public string? Control { get; set; }
    public string? VmKey { get; set; }
    public string? Property { get; set; }
    public string? Value { get; set; }
    public string? Doc { get; set; }
}
