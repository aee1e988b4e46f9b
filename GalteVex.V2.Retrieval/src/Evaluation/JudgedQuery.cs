/*
 * Immutable record pairing a query string with judgment values keyed by string.
 */
namespace GalteVex.V2.Retrieval.Evaluation;

public sealed record JudgedQuery(string Query, IReadOnlyDictionary<string, double> Judgments);
