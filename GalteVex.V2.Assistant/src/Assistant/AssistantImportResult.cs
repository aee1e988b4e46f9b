/*
 * Whether a character import succeeded, its message and, optionally, the character.
 */
namespace GalteVex.V2.Assistant;

public sealed record AssistantImportResult(bool Ok, string Message, AssistantCharacter? Character = null);
