namespace GalteVex.V2.Academy.Content;

/// <summary>One answered question, as the adaptive engine folds it into mastery.</summary>
/// <param name="Difficulty">The question's level (<see cref="AcademyLevels"/>).</param>
/// <param name="Correct">How right the answer was, 0 to 1.</param>
public sealed record AnswerOutcome(string Difficulty, double Correct, IReadOnlyList<string> TopicTags);
