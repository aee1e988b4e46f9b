using GalteVex.V2.Core.Engine;

namespace GalteVex.V2.Classification;

/// <summary>
/// The V2.Classification-side seam over a single model classification call;
/// the real implementation lives outside this project.
/// </summary>
public interface IDocumentClassifier
{
    /// <param name="documentId">User-visible Knowledge Base title of the document.</param>
    /// <param name="text">The document's cleaned text.</param>
    /// <param name="model">Which engine/model performs the call.</param>
    /// <param name="schema">The schema to check against; null uses a default.</param>
    Task<DocumentClassification> ClassifyAsync(
        string documentId,
        string text,
        ModelKey model,
        AspectSchema? schema = null,
        CancellationToken ct = default);

    /// <summary>
    /// Classifies an image artifact (an attachment whose media is an image, or an
    /// image response artifact). Optional OCR text rides along as context.
    /// Kept next to the text path rather than a shared generic so each keeps its
    /// own prompt.
    /// </summary>
    Task<DocumentClassification> ClassifyImageAsync(
        string documentId,
        byte[] imageBytes,
        string mediaType,
        string? ocrText,
        ModelKey model,
        AspectSchema? schema = null,
        CancellationToken ct = default);
}
