namespace GalteVex.V2.Core.Engine;

/// <summary>
/// A tool offered to the model; <see cref="ParametersJson"/> is its JSON Schema.
/// </summary>
public sealed record ToolDefinition(string Name, string Description, string ParametersJson);
