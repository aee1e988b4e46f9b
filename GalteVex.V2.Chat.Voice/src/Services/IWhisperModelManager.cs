namespace GalteVex.V2.Chat.Voice.Services;

public interface IWhisperModelManager
{
    bool IsModelInstalled { get; }

    /// <summary>Downloads the model once; returns its path.</summary>
    Task<string> EnsureModelAsync(IProgress<WhisperModelProgress>? progress = null, CancellationToken ct = default);
}
