namespace GalteVex.V2.Academy.Content;

/// <summary>
/// One quiz question at one of the <see cref="AcademyLevels"/>. With no choices it is an open
/// question that the learner marks against <see cref="OpenRubric"/>.
/// </summary>
public sealed record QuizQuestion(
    string Id,
    string Prompt,
    string Level = AcademyLevels.Core,
    IReadOnlyList<string>? TopicTags = null,
    IReadOnlyList<QuizChoice>? Choices = null,
    string? Explanation = null,
    string? OpenRubric = null);
