using System.Collections.Generic;

namespace GalteVex.V2.Capabilities;

/// <summary>
/// Options is null when the parameter has no fixed value list.
/// </summary>
public sealed record CapabilityParameter(
    string Key,
    string Label,
    CapabilityParameterKind Kind,
    string? Default = null,
    IReadOnlyList<CapabilityParameterOption>? Options = null,
    string? Hint = null);
