namespace GalteVex.V2.Assistant;

/// <summary>
/// An installed character, as written to its <c>character.json</c>.
/// </summary>
public sealed record AssistantCharacter(
    string Id,
    string Name,
    AssistantCharacterFormat Format,
    string SourcePath,
    bool CanRender,
    string? UnsupportedReason);
