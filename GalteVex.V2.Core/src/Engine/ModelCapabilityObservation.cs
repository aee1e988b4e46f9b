namespace GalteVex.V2.Core.Engine;

/// <summary>
/// One observation that a model does (true), does not (false) or may (null) support a capability
/// such as "tools"; Source names who observed it.
/// </summary>
public sealed record ModelCapabilityObservation(
    string ModelKey,
    string Capability,
    bool? Supported,
    string Source,
    string? Detail = null);
