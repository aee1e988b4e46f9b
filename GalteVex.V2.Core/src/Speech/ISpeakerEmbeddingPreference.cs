namespace GalteVex.V2.Core.Speech;

/// <summary>
/// The speaker-embedding model in use and the user's choice of it.
/// </summary>
public interface ISpeakerEmbeddingPreference
{
    SpeakerEmbeddingModelDescriptor Current { get; }

    string SelectedId { get; }

    bool IsAllowed(SpeakerEmbeddingModelDescriptor model);

    /// <summary>Returns true when the selection was accepted.</summary>
    Task<bool> SelectAsync(string modelId, CancellationToken ct = default);

    event Action? Changed;
}
