/*
 * Text of one lesson step and the buttons shown with it.
 */
namespace GalteVex.V2.Training;

public sealed class LessonStep
{
    public string Body { get; set; } = "";
    public List<LessonInteraction> Interactions { get; set; } = new();
}
