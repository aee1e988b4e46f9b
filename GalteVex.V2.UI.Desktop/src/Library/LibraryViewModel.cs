using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteVex.V2.Core.Settings;

namespace GalteVex.V2.UI.Desktop.Library;

/// <summary>
/// The Library page: pinned cards in the user's own order, then the other items filtered and
/// sorted, as a list or a grid. Pins and the view mode are kept in the app settings.
/// </summary>
public partial class LibraryViewModel : ObservableObject
{
    private const string PinnedKey = "library.pinned";
    private const string GridViewKey = "library.gridView";

    private readonly ILibraryItemProvider _provider;
    private readonly IAppSettingsStore? _settings;
    private readonly Action? _close;
    /// <summary>
    /// Cards keyed by ContentHash, with ordinal comparison.
    /// </summary>
    private readonly Dictionary<string, LibraryItemCardViewModel> _cards = new(StringComparer.Ordinal);
    /// <summary>
    /// Pinned hashes in the user's order. The list may hold hashes with no loaded card; Rebuild
    /// skips those.
    /// </summary>
    private List<string> _pinned;

    [ObservableProperty] private bool _isGridView;
    [ObservableProperty] private string? _filterText;
    [ObservableProperty] private int _sortIndex;
    [ObservableProperty] private bool _showNoMatches;

    public LibraryViewModel(ILibraryItemProvider provider, IAppSettingsStore? settings = null, Action? close = null, bool showAnnotationsSort = false)
    {
        _provider = provider;
        _settings = settings;
        _close = close;
        ShowAnnotationsSort = showAnnotationsSort;
        // Without a settings store, pins start empty and nothing is persisted.
        _pinned = _settings?.Get<List<string>>(PinnedKey) ?? new();
        _isGridView = _settings?.Get(GridViewKey, false) ?? false;
        // Changed may come off the UI thread. The reload is posted and not awaited.
        _provider.Changed += (_, _) => Dispatcher.UIThread.Post(() => _ = LoadAsync());
    }

    public ObservableCollection<LibraryItemCardViewModel> PinnedCards { get; } = new();
    public ObservableCollection<LibraryItemCardViewModel> RecentCards { get; } = new();

    public bool HasPinned => PinnedCards.Count > 0;
    public bool ShowAnnotationsSort { get; }
    public bool ShowClose => _close is not null;

    /// <summary>Reads the items again, keeping each card (and its thumbnail) across reloads.</summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        var items = await _provider.ListAsync(ct);
        var live = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in items)
        {
            live.Add(item.ContentHash);
            // An existing card is updated in place, so views bound to it and its thumbnail stay.
            // Only an unseen hash gets a new card.
            if (_cards.TryGetValue(item.ContentHash, out var card)) card.Update(item);
            else _cards[item.ContentHash] = new LibraryItemCardViewModel(item,
                i => RemoveAsync(i, deleteData: false), i => RemoveAsync(i, deleteData: true));
        }
        // Copied to a list first, because the key collection cannot change while it is being
        // enumerated. Pins of vanished items stay in _pinned.
        foreach (var gone in _cards.Keys.Where(k => !live.Contains(k)).ToList()) _cards.Remove(gone);
        Rebuild();
    }

    /// <summary>Moves a pinned card to <paramref name="index"/> and keeps the new order.</summary>
    public void ReorderPinned(LibraryItemCardViewModel card, int index)
    {
        var from = PinnedCards.IndexOf(card);
        // Ignored when the card is not a visible pin, the index is out of range, or nothing moves.
        if (from < 0 || index < 0 || index >= PinnedCards.Count || from == index) return;
        // The order is kept in the full pin list, which also holds pins hidden by the filter.
        var target = PinnedCards[index].ContentHash;
        PinnedCards.Move(from, index);
        _pinned.Remove(card.ContentHash);
        // Example: pins [A,B,C] with B filtered out, so visible [A,C]. Moving A from 0 to 1
        // targets C. Removing A gives [B,C]; inserting after C gives [B,C,A]. Moving up inserts
        // before the target instead.
        _pinned.Insert(_pinned.IndexOf(target) + (index > from ? 1 : 0), card.ContentHash);
        SavePins();
    }

    [RelayCommand]
    private Task Launch(LibraryItemCardViewModel? card) => card is null ? Task.CompletedTask : _provider.OpenAsync(card.ContentHash);

    [RelayCommand]
    private void TogglePin(LibraryItemCardViewModel? card)
    {
        if (card is null) return;
        // Remove returns false when the card was not pinned, so this toggles. A new pin goes to
        // the end.
        if (!_pinned.Remove(card.ContentHash)) _pinned.Add(card.ContentHash);
        SavePins();
        Rebuild();
    }

    [RelayCommand]
    private void Close() => _close?.Invoke();

    [RelayCommand]
    private void ShowGridView() => IsGridView = true;

    [RelayCommand]
    private void ShowListView() => IsGridView = false;

    /// <summary>
    /// The save is started and not awaited.
    /// </summary>
    partial void OnIsGridViewChanged(bool value) => _ = _settings?.SetAsync(GridViewKey, value);
    partial void OnFilterTextChanged(string? value) => Rebuild();
    partial void OnSortIndexChanged(int value) => Rebuild();

    private async Task RemoveAsync(LibraryItemData item, bool deleteData)
    {
        await _provider.RemoveAsync(item.ContentHash, deleteData);
        // A removed item also loses its pin.
        if (_pinned.Remove(item.ContentHash)) SavePins();
        await LoadAsync();
    }

    private void Rebuild()
    {
        var q = FilterText?.Trim();
        // An empty or blank filter matches everything. Matching is case-insensitive in the current
        // culture, and a null Summary never matches.
        bool Matches(LibraryItemCardViewModel c) => string.IsNullOrEmpty(q)
            || c.DisplayName.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || c.FileName.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || c.MetaLine.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || (c.Summary?.Contains(q, StringComparison.CurrentCultureIgnoreCase) ?? false);

        // Pinned cards keep _pinned order and are never sorted.
        var pinned = _pinned.Where(_cards.ContainsKey).Select(h => _cards[h]).Where(Matches).ToList();
        var rest = _cards.Values.Where(c => !_pinned.Contains(c.ContentHash) && Matches(c));
        // An index outside the enum falls back to last opened, newest first. Created uses
        // LastOpenedUtc when CreatedUtc is null.
        rest = (LibrarySortMode)SortIndex switch
        {
            LibrarySortMode.Created => rest.OrderByDescending(c => c.Item.CreatedUtc ?? c.Item.LastOpenedUtc),
            LibrarySortMode.Title => rest.OrderBy(c => c.DisplayName, StringComparer.CurrentCultureIgnoreCase),
            LibrarySortMode.FileName => rest.OrderBy(c => c.FileName, StringComparer.CurrentCultureIgnoreCase),
            LibrarySortMode.Annotations => rest.OrderByDescending(c => c.Item.SortWeight),
            _ => rest.OrderByDescending(c => c.Item.LastOpenedUtc),
        };
        Fill(PinnedCards, pinned);
        Fill(RecentCards, rest);
        // Set on every card, including ones the filter hides.
        foreach (var c in _cards.Values) c.IsPinned = _pinned.Contains(c.ContentHash);
        OnPropertyChanged(nameof(HasPinned));
        // The message appears only while filtering. An empty library with no filter shows none.
        ShowNoMatches = !string.IsNullOrEmpty(q) && PinnedCards.Count == 0 && RecentCards.Count == 0;
    }

    private void SavePins() => _ = _settings?.SetAsync(PinnedKey, _pinned);

    private static void Fill(ObservableCollection<LibraryItemCardViewModel> target, IEnumerable<LibraryItemCardViewModel> cards)
    {
        target.Clear();
        foreach (var c in cards) target.Add(c);
    }
}
