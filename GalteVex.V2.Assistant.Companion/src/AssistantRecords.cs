/*
 * Immutable records for a titled guide script made of ordered steps.
 */
namespace GalteVex.V2.Assistant.Companion;

/// <summary>
/// Only Say is required; the other three fields default to null.
/// </summary>
public sealed record GuideStep(
    string Say,
    string? Control = null,
    string? ActionLabel = null,
    string? ActionId = null);

public sealed record GuideScript(string Title, IReadOnlyList<GuideStep> Steps);
