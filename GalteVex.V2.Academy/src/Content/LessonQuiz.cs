namespace GalteVex.V2.Academy.Content;

/// <summary>A lesson's quiz: passed when the score reaches <see cref="PassPercent"/>.</summary>
public sealed record LessonQuiz(
    IReadOnlyList<QuizQuestion> Questions,
    string? Intro = null,
    int PassPercent = 70);
