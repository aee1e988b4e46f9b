/*
 * Lowercase names of the five lesson interaction kinds, which the interaction service matches
 * after lowercasing each incoming kind.
 */
namespace GalteVex.V2.Training;

public static class LessonInteractionKinds
{
    public const string Navigate = "navigate";
    public const string Highlight = "highlight";
    public const string Autofill = "autofill";
    public const string Undo = "undo";
    public const string OpenDoc = "opendoc";

    public static readonly IReadOnlyList<string> All =
        [Navigate, Highlight, Autofill, Undo, OpenDoc];
}
