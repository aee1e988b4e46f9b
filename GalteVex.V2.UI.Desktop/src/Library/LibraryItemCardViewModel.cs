using System.Diagnostics.CodeAnalysis;
using System.IO;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GalteVex.V2.UI.Desktop.Library;

/// <summary>
/// Presentation model for one desktop Library card: the pure <see cref="LibraryItemData"/>
/// (source of truth, host untouched) plus view state — the lazily loaded thumbnail (and its
/// shown-once latch), the pinned flag, the drag marker, and the two card commands.
/// </summary>
public sealed partial class LibraryItemCardViewModel : ObservableObject
{
    private readonly Func<LibraryItemData, Task> _removeFromLibrary;
    private readonly Func<LibraryItemData, Task> _removeWithData;

    public LibraryItemCardViewModel(
        LibraryItemData item,
        Func<LibraryItemData, Task>? removeFromLibrary = null,
        Func<LibraryItemData, Task>? removeWithData = null)
    {
        Item = item;
        // Null callbacks become no-ops, so the commands always have a task to await.
        _removeFromLibrary = removeFromLibrary ?? (_ => Task.CompletedTask);
        _removeWithData = removeWithData ?? (_ => Task.CompletedTask);
    }

    /// <summary>The pure data record (card → library host removal callbacks take this).</summary>
    public LibraryItemData Item { get; private set; }

    /// <summary>
    /// The width is fixed, and ThumbFrameHeight derives the height from it.
    /// </summary>
    public const double ThumbFrameWidth = 138;

    /// <summary>Shown-once latch: set once a thumbnail load has been requested for this card.</summary>
    internal bool ThumbnailRequested;

    /// <summary>The rendered thumbnail, or null until the first viewport load finishes.</summary>
    [ObservableProperty]
    private Bitmap? _thumbnail;

    [ObservableProperty] private bool _isPinned;

    /// <summary>True while this card is being drag-reordered (fades out while following the pointer).</summary>
    [ObservableProperty] private bool _isDragging;

    partial void OnThumbnailChanged(Bitmap? value)
    {
        // Both values are computed from Thumbnail and have no change event of their own, so they
        // are raised here.
        OnPropertyChanged(nameof(ThumbFrameHeight));
        OnPropertyChanged(nameof(HasThumbnail));
    }

    /// <summary>Drop the shown-once latch so a viewport load reconsiders this card.</summary>
    internal void ResetThumbnailRequest() => ThumbnailRequested = false;

    /// <summary>
    /// Re-point this view model at a refreshed record (identity preserved) so title /
    /// path / summary update live without rebuilding the page.
    /// </summary>
    public void Update(LibraryItemData item)
    {
        Item = item;
        // An empty name tells bindings that every property changed, since all the delegated values
        // read Item.
        OnPropertyChanged(string.Empty);
    }

    // ---- delegated display values ----

    public string ContentHash => Item.ContentHash;
    public string FilePath => Item.FilePath;
    public string FileName => Path.GetFileName(Item.FilePath);
    public string DisplayName => Item.DisplayName;
    public string MetaLine => Item.MetaLine;
    public string IconKind => Item.IconKind;
    public string LastOpenedDisplay => LibraryRelativeTime.Format(Item.LastOpenedUtc);
    public string Summary => Item.Summary;
    public bool HasSummary => !string.IsNullOrWhiteSpace(Item.Summary);

    /// <summary>The filename-preview body (first line is the title, the rest the dimmed body).</summary>
    public string PreviewText => string.IsNullOrWhiteSpace(Item.PreviewText) ? Item.DisplayName : Item.PreviewText;

    /// <summary>Thumbnail frame height: a fixed default until a thumbnail exists, then the picture's
    /// own ratio (clamped so one card can't dwarf the grid).</summary>
    public double ThumbFrameHeight
    {
        get
        {
            var bmp = Thumbnail;
            // With no bitmap or a zero width, the fixed 178 default applies and the division below
            // never sees zero.
            if (bmp is null || bmp.PixelSize.Width <= 0) return 178;
            // For example, 400×300 gives 138·300/400 = 103.5. 100×400 gives 552, clamped to 220.
            // 400×100 gives 34.5, clamped to 60.
            return Math.Clamp(ThumbFrameWidth * bmp.PixelSize.Height / bmp.PixelSize.Width, 60, 220);
        }
    }

    /// <summary>True once this card has a thumbnail bitmap (drives preview → image swap).</summary>
    public bool HasThumbnail => Thumbnail is not null;

    [RelayCommand]
    private Task Remove() => _removeFromLibrary(Item);

    [RelayCommand]
    private Task RemoveWithData() => _removeWithData(Item);
}
