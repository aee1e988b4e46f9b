namespace GalteVex.V2.Core.Speech;

public static class SpeakerEmbeddingCatalog
{
    /// <summary>The one built-in model; a single instance, so it can be compared by reference.</summary>
    public static SpeakerEmbeddingModelDescriptor Default { get; } = new("default", "Default speaker embedding");
}
