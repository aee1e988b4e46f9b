using GalteVex.V2.Core.Engine;

namespace GalteVex.V2.Core.Models;

/// <summary>
/// Row UI del "Modelli gestiti" (§27.2.7). Pura (DESIGN.md §A.8): la VM rende
/// DisplayName a partire da Key+SizeBytes, con manifest assente il file-name.
/// </summary>
public sealed record ManagedModelEntry(ModelKey Key, string DisplayName, long SizeBytes);
