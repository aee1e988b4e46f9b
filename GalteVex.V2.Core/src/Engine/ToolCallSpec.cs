namespace GalteVex.V2.Core.Engine;

/// <summary>
/// A tool call the model asked for; <see cref="ArgumentsJson"/> is the raw JSON arguments.
/// </summary>
public sealed record ToolCallSpec(string Id, string Name, string ArgumentsJson);
