namespace GalteVex.V2.Classification;

/// <summary>
/// One PII match found in a piece of text. Offsets are relative to the text passed to the
/// scanner (character offsets within the original string).
/// </summary>
/// <param name="Type">PII type identifier (e.g. <c>email</c>, <c>person</c>, <c>id_number</c>).</param>
/// <param name="Text">The matched snippet exactly as it appears in the scanned text.</param>
/// <param name="Start">Zero-based start offset within the scanned text.</param>
/// <param name="Length">Length of the match in characters.</param>
public sealed record PiiEntity(string Type, string Text, int Start, int Length);
