/*
 * One answer option's text and whether picking it scores as right.
 */
namespace GalteVex.V2.Academy.Content;

public sealed record QuizChoice(string Text, bool Correct = false);
