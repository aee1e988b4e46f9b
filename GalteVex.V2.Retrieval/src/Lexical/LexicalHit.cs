/*
 * Value-type record pairing a document id and chunk index with a float score.
 */
namespace GalteVex.V2.Retrieval.Lexical;

public readonly record struct LexicalHit(string DocId, int ChunkIndex, float Score);
