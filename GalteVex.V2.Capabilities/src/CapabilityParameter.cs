/*
 * Describes one input a capability accepts: its key, label and kind, plus an optional default,
 * option list and hint.
 */
using System.Collections.Generic;

namespace GalteVex.V2.Capabilities;

public sealed record CapabilityParameter(
    string Key,
    string Label,
    CapabilityParameterKind Kind,
    string? defaultValue = null,
    IReadOnlyList<CapabilityParameterOption>? options = null,
    string? help = null)
{
    /// <summary>
    /// These start from the lowercase constructor arguments but can be replaced independently
    /// through init.
    /// </summary>
    public string? Default { get; init; } = defaultValue;
    public IReadOnlyList<CapabilityParameterOption>? Options { get; init; } = options;
    public string? Hint { get; init; } = help;
}
