/*
 * Wraps an optional voice-clone store. Without one, listing returns an empty list and
 * reference-audio lookup returns null, while create, delete, rename and change-engine throw
 * through Require. Each create path reduces its input to bytes plus a lower-case extension without
 * a dot, falling back to "wav", and passes both to the store's CreateAsync. The PCM path first
 * prepends a 44-byte WAV header. Catalog entries come from mapping listed clones through
 * VoiceCatalog.ToCloneEntry.
 */
using System.Buffers.Binary;
using GalteVex.V2.Voice;

namespace GalteVex.V2.VoiceGeneration.Core;

/// <summary>
/// Voice-clone coordinator. Raw PCM is wrapped in a standard 44-byte
/// PCM16 WAV header; file uploads and audio bytes are handed to the store
/// with a normalized extension.
/// </summary>
public sealed class VoiceCloneManager : IVoiceCloneManager
{
    /// <summary>
    /// Null means cloning is unavailable. IsAvailable reports this, and Require guards every
    /// store-backed operation.
    /// </summary>
    private readonly IVoiceCloneStore? _store;

    public VoiceCloneManager(IVoiceCloneStore? store = null)
    {
        _store = store;
    }

    public bool IsAvailable => _store is not null;
    public IReadOnlyList<VoiceCloneEngine> Engines => VoiceCloneEngines.All;

    public async Task<IReadOnlyList<VoiceClone>> ListAsync(CancellationToken ct = default)
        => _store is null ? Array.Empty<VoiceClone>() : await _store.ListAsync(ct).ConfigureAwait(false);

    public async Task<IReadOnlyList<VoiceCatalogEntry>> ListVoiceEntriesAsync(CancellationToken ct = default)
    {
        var clones = await ListAsync(ct).ConfigureAwait(false);
        return clones.Select(VoiceCatalog.ToCloneEntry).ToList();
    }

    /// <summary>
    /// PCM16 → WAV, then <see cref="IVoiceCloneStore.CreateAsync"/>.
    /// </summary>
    public Task<VoiceClone> CreateFromPcmAsync(
        string name, string engine, string? locale, byte[] pcm16,
        int sampleRate, int channels, CancellationToken ct = default)
    {
        // Require runs before the input check, so a missing store is reported ahead of an empty
        // recording.
        var store = Require();
        if (pcm16 is null || pcm16.Length == 0)
        {
            throw new ArgumentException("The recording is empty.", nameof(pcm16));
        }

        var wav = WrapPcmAsWav(pcm16, sampleRate, channels);
        return store.CreateAsync(name, engine, locale, "wav", wav, ct);
    }

    /// <summary>
    /// File-upload path. The extension is lower-cased without its dot and
    /// defaults to "wav" when missing.
    /// </summary>
    public async Task<VoiceClone> CreateFromFileAsync(
        string name, string engine, string? locale, string filePath,
        CancellationToken ct = default)
    {
        var store = Require();
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            throw new FileNotFoundException("Reference audio file not found.", filePath);
        }

        var bytes = await File.ReadAllBytesAsync(filePath, ct).ConfigureAwait(false);
        // For example, "Clip.MP3" yields "mp3". A path with no extension yields "", which falls
        // back to "wav" below.
        var ext = Path.GetExtension(filePath).TrimStart('.').ToLowerInvariant();
        if (string.IsNullOrEmpty(ext))
        {
            ext = "wav";
        }

        return await store.CreateAsync(name, engine, locale, ext, bytes, ct).ConfigureAwait(false);
    }

    public Task<VoiceClone> CreateFromAudioBytesAsync(
        string name, string engine, string? locale, string? audioFormat,
        byte[] audioBytes, CancellationToken ct = default)
    {
        var store = Require();
        if (audioBytes is null || audioBytes.Length == 0)
        {
            throw new ArgumentException("Reference audio is empty.", nameof(audioBytes));
        }

        // For example, ".Ogg" yields "ogg". Null becomes "wav" directly, and a bare "." trims to
        // "" and then becomes "wav".
        var ext = (audioFormat ?? "wav").TrimStart('.').ToLowerInvariant();
        if (string.IsNullOrEmpty(ext))
        {
            ext = "wav";
        }

        return store.CreateAsync(name, engine, locale, ext, audioBytes, ct);
    }

    public async Task<byte[]?> GetReferenceAudioAsync(string id, CancellationToken ct = default)
    {
        if (_store is null)
        {
            return null;
        }

        // Any failure from the store lookup or the file read, including cancellation, returns null
        // instead of throwing. A path that doesn't exist also returns null.
        try
        {
            var path = await _store.GetReferenceFilePathAsync(id, ct).ConfigureAwait(false);
            return File.Exists(path) ? await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false) : null;
        }
        catch
        {
            return null;
        }
    }

    public Task DeleteAsync(string id, CancellationToken ct = default) => Require().DeleteAsync(id, ct);
    public Task RenameAsync(string id, string newName, CancellationToken ct = default) => Require().RenameAsync(id, newName, ct);
    public Task ChangeEngineAsync(string id, string engine, CancellationToken ct = default) => Require().ChangeEngineAsync(id, engine, ct);

    public VoiceCatalogEntry ToVoiceEntry(VoiceClone clone) => VoiceCatalog.ToCloneEntry(clone);

    /// <summary>
    /// This is the single gate for operations that need the store; they throw
    /// InvalidOperationException when none was supplied.
    /// </summary>
    private IVoiceCloneStore Require()
        => _store ?? throw new InvalidOperationException("Voice cloning isn't available on this platform.");

    /// <summary>
    /// Prepends a RIFF/WAVE header to headerless PCM16 audio.
    /// </summary>
    private static byte[] WrapPcmAsWav(byte[] pcm, int sampleRate, int channels)
    {
        short bits = 16;
        // Bytes per sample frame across all channels. For example, stereo gives 2 × 2 = 4.
        short blockAlign = (short)(channels * (bits / 8));
        // For example, 16000 Hz mono gives a block of 2 and 32000 bytes per second.
        uint byteRate = (uint)(sampleRate * blockAlign);
        uint dataSize = (uint)pcm.Length;
        // The RIFF size counts everything after its first 8 bytes. That is 4 for "WAVE", 24 for
        // the fmt chunk and 8 for the data chunk header, 36 in total, plus the samples.
        uint chunkSize = 36 + dataSize;

        var buf = new byte[44 + pcm.Length];
        var span = buf.AsSpan();

        "RIFF"u8.CopyTo(span[..4]);
        BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(4, 4), chunkSize);
        "WAVE"u8.CopyTo(span.Slice(8, 4));

        // fmt sub-chunk — PCM (format=1), interleaved layout.
        "fmt "u8.CopyTo(span.Slice(12, 4));
        // The fmt body is 16 bytes long, the size used for plain PCM with no extension fields.
        BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(16, 4), 16);
        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(20, 2), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(22, 2), (ushort)channels);
        BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(24, 4), (uint)sampleRate);
        BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(28, 4), byteRate);
        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(32, 2), (ushort)blockAlign);
        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(34, 2), (ushort)bits);

        // data sub-chunk
        "data"u8.CopyTo(span.Slice(36, 4));
        BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(40, 4), dataSize);

        // The samples are copied unchanged, so they must already match the header: 16-bit samples,
        // interleaved by channel.
        pcm.CopyTo(span[44..]);
        return buf;
    }
}
