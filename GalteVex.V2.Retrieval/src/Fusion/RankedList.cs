/*
 * Immutable record holding an ordered key list and a weight that defaults to 1.0.
 */
using GalteVex.V2.Core;

namespace GalteVex.V2.Retrieval.Fusion;

public sealed record RankedList(IReadOnlyList<string> RankedKeys, double Weight = 1.0);
