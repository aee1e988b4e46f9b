namespace GalteVex.V2.Academy.Content;

/// <summary>One lesson file (<c>galtevex-academy-lesson/v1</c>): the pages to read, the hands-on
/// activities, the quiz and the avatar's script, for one lesson as served to one band.</summary>
public sealed record LessonContent(
    string LessonId,
    string Title,
    string? Band = null,
    string? Summary = null,
    string? TeacherNotes = null,
    IReadOnlyList<LessonPage>? Pages = null,
    IReadOnlyList<LessonActivity>? Activities = null,
    LessonQuiz? Quiz = null,
    IReadOnlyList<AvatarScriptLine>? Script = null);
