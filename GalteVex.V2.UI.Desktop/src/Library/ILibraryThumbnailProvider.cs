using Avalonia.Media.Imaging;

namespace GalteVex.V2.UI.Desktop.Library;

/// <summary>
/// Renders a Library file into a list thumbnail — a platform service, like printing or the OS
/// default-app handoff: each desktop target supplies its own, and the default provider
/// declines everything so the card's icon stands in and no thumbnail is ever cached.
/// </summary>
public interface ILibraryThumbnailProvider
{
    /// <summary>Render one file the provider handles; <c>null</c> when it can't (caller keeps the icon).</summary>
    Task<Bitmap?> RenderAsync(LibraryItemData item, CancellationToken ct = default);

    /// <summary>True once this target ships a real renderer — gates thumbnail fetching + caching.</summary>
    bool RendersImages => true;
}

/// <summary>
/// The default <see cref="ILibraryThumbnailProvider"/>: renders nothing, so every card shows
/// its type icon and the thumbnail cache is never touched.
/// </summary>
public sealed class NullLibraryThumbnailProvider : ILibraryThumbnailProvider
{
    /// <summary>
    /// Stateless, so one shared instance serves every caller.
    /// </summary>
    public static readonly NullLibraryThumbnailProvider Instance = new();

    /// <summary>
    /// The interface default is true. This override is what tells callers to skip fetching and
    /// caching.
    /// </summary>
    public bool RendersImages => false;

    public Task<Bitmap?> RenderAsync(LibraryItemData item, CancellationToken ct = default)
        => Task.FromResult<Bitmap?>(null);
}
