namespace GalteVex.V2.Voice;

public interface IVoiceCloneStore
{
    /// <summary>
    /// Lists the stored cloned voices.
    /// </summary>
    Task<IReadOnlyList<VoiceClone>> ListAsync(CancellationToken ct = default);
    Task<VoiceClone> GetAsync(string id, CancellationToken ct = default);
    Task<VoiceClone> CreateAsync(string name, string engine, string locale, string referenceFormat, byte[] referenceAudio, CancellationToken ct = default);
    Task DeleteAsync(string id, CancellationToken ct = default);
    Task RenameAsync(string id, string newName, CancellationToken ct = default);
    Task<string> GetReferenceFilePathAsync(string id, CancellationToken ct = default);
    /// <summary>Repoints a voice at a different TTS engine. Adapters without engine support may leave the default no-op.</summary>
    Task ChangeEngineAsync(string id, string engine, CancellationToken ct = default) => Task.CompletedTask;
}
