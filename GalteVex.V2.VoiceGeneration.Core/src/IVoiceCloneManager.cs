using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GalteVex.V2.Voice;

namespace GalteVex.V2.VoiceGeneration.Core;

// Voice-cloning service surface for the "My Clones" screens.
// If the audio engine is unavailable the manager reports IsAvailable == false and the
// screens degrade to a friendly state.

/// <summary>Materialises and manages user voice clones ("My Clones").</summary>
public interface IVoiceCloneManager
{
    /// <summary>True when the optional audio engine is present; false => "not available" degrade state.</summary>
    bool IsAvailable { get; }

    /// <summary>Engines offered by the "Clone with" selector.</summary>
    IReadOnlyList<VoiceCloneEngine> Engines { get; }

    /// <summary>
    /// Materialised clones backing the "My Clones" screens. When IsAvailable is false the screens
    /// degrade to a "not available" state rather than showing an error.
    /// </summary>
    Task<IReadOnlyList<VoiceClone>> ListAsync(CancellationToken ct = default);

    /// <summary>Derived picker rows (<see cref="VoiceCatalog.ToCloneEntry"/> per clone).</summary>
    Task<IReadOnlyList<VoiceCatalogEntry>> ListVoiceEntriesAsync(CancellationToken ct = default);

    /// <summary>Clone from an in-memory PCM16 reference sample (e.g. a recording buffer).</summary>
    Task<VoiceClone> CreateFromPcmAsync(string name, string engine, string locale,
        byte[] pcm16, int sampleRate, int channels, CancellationToken ct = default);

    /// <summary>Clone from an audio file.</summary>
    Task<VoiceClone> CreateFromFileAsync(string name, string engine, string locale,
        string filePath, CancellationToken ct = default);

    /// <summary>
    /// Clone from raw audio bytes (e.g. an uploaded file) of the given container/codec format
    /// (wav|mp3|flac|ogg...).
    /// </summary>
    Task<VoiceClone> CreateFromAudioBytesAsync(string name, string engine, string locale,
        string audioFormat, byte[] audioBytes, CancellationToken ct = default);

    /// <summary>
    /// Removes the clone with the given id.
    /// </summary>
    Task DeleteAsync(string id, CancellationToken ct = default);
    /// <summary>
    /// Renames the clone with the given id. ChangeEngineAsync and GetReferenceAudioAsync have
    /// default bodies (a no-op and a null result), so an implementation that skips them compiles
    /// and degrades quietly instead of throwing.
    /// </summary>
    Task RenameAsync(string id, string newName, CancellationToken ct = default);

    /// <summary>
    /// Re-target a clone to a different engine while keeping the same voice.
    /// The default implementation is a no-op.
    /// </summary>
    Task ChangeEngineAsync(string id, string engine, CancellationToken ct = default)
        => Task.CompletedTask;

    /// <summary>Reference audio bytes for play-back preview; null if unavailable/unreadable.</summary>
    Task<byte[]?> GetReferenceAudioAsync(string id, CancellationToken ct = default)
        => Task.FromResult<byte[]?>(null);

    /// <summary>Derive the picker row for a materialised clone. Static-equivalent of <see cref="VoiceCatalog.ToCloneEntry"/>.</summary>
    VoiceCatalogEntry ToVoiceEntry(VoiceClone clone) => VoiceCatalog.ToCloneEntry(clone);
}
