namespace GalteVex.V2.Retrieval.Reranking;

/// <summary>One fused candidate handed to the reranker: its key and the passage text scored against the query.</summary>
public sealed record RerankCandidate(string Key, string Text);
