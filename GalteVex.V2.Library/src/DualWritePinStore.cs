/*
 * Serves reads from the primary store only. Each save writes the primary first and then mirrors
 * the same ordered ids to the secondary store.
 */
namespace GalteVex.V2.Library;

/// <summary>Reads primary; mirrors writes to secondary (legacy JSON).</summary>
public sealed class DualWritePinStore : ILibraryPinStore
{
    private readonly ILibraryPinStore _primary;
    private readonly ILibraryPinStore _secondary;

    public DualWritePinStore(ILibraryPinStore primary, ILibraryPinStore secondary)
    {
        _primary = primary;
        _secondary = secondary;
    }

    public Task<IReadOnlyList<string>> LoadAsync(CancellationToken ct = default)
        => _primary.LoadAsync(ct);

    public async Task SaveAsync(IReadOnlyList<string> orderedIds, CancellationToken ct = default)
    {
        // If the primary save throws, the exception propagates and the secondary is not written.
        await _primary.SaveAsync(orderedIds, ct).ConfigureAwait(false);
        // Any secondary failure, including cancellation, is swallowed, so the outcome of a save
        // depends only on the primary.
        try { await _secondary.SaveAsync(orderedIds, ct).ConfigureAwait(false); }
        catch { /* legacy mirror best-effort during shadow period */ }
    }
}
