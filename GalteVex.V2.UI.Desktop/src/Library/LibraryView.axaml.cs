/*
 * Code-behind for the library view: it builds a localized right-click menu wired to a card's
 * remove commands, and lets the user drag pinned cards to reorder them. A press on a pinned card,
 * but not on a button inside it, records the card, the host list and the start point. A move past
 * a 5-pixel radius starts the drag, captures the pointer and shows a move cursor. Each further
 * move may shift the card one slot, and release clears the drag state. The drag fields are shared
 * by these handlers, so a press must come before the moves and the release.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using GalteVex.V2.Localization;
using GalteVex.V2.UI.Controls;

namespace GalteVex.V2.UI.Desktop.Library;

public partial class LibraryView : UserControl
{
    public LibraryView() => InitializeComponent();

    /// <summary>
    /// Null when the DataContext is not a LibraryViewModel; every drag handler then does nothing.
    /// </summary>
    private LibraryViewModel? Vm => DataContext as LibraryViewModel;

    /// <summary>Right-click on a library card → Remove / Remove-and-Delete flyout.</summary>
    private void OnCardContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (sender is not Control host) return;
        if (host.DataContext is not LibraryItemCardViewModel card) return;
        var remove = new MenuItem { Header = Tr.Get("Library.Menu.RemoveFromLibrary"), Command = card.RemoveCommand };
        ToolTip.SetTip(remove, Tr.Get("Library.Menu.RemoveFromLibrary.Tooltip"));
        var removeWithData = new MenuItem { Header = Tr.Get("Library.Menu.RemoveAndDelete"), Command = card.RemoveWithDataCommand };
        ToolTip.SetTip(removeWithData, Tr.Get("Library.Menu.RemoveAndDelete.Tooltip"));

        var flyout = new MenuFlyout { ItemsSource = new object[] { remove, removeWithData } };
        ManagedFlyout.Show(flyout, host, e.TryGetPosition(host, out _));
        // Marking the event handled keeps ancestors from opening their own context menu.
        e.Handled = true;
    }

    // ---- Card drag reorder -------------------------------------------------------
    private LibraryItemCardViewModel? _dragPressed;
    private Avalonia.Point _dragStart;
    private bool _dragging;
    private const double DragThreshold = 5;
    private Avalonia.Controls.ItemsControl? _dragHost;

    private void OnPinnedPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Cleared on every press so a new gesture never inherits a card or host from an earlier
        // one.
        _dragPressed = null; _dragging = false; _dragHost = null;
        if (Vm is null) return;
        if (sender is not Avalonia.Controls.ItemsControl host) return;
        if (!e.GetCurrentPoint(host).Properties.IsLeftButtonPressed) return;
        // Presses anywhere inside a Button are left to that button and never start a drag.
        if (e.Source is Avalonia.Visual src && src.GetSelfAndVisualAncestors().OfType<Avalonia.Controls.Button>().Any())
            return; // pin toggle / launch – let it through
        var card = CardFromSource(e.Source as Avalonia.Visual);
        if (card is null) return;
        _dragPressed = card;
        _dragHost = host;
        _dragStart = e.GetPosition(host);
    }

    private void OnPinnedPointerMoved(object? sender, PointerEventArgs e)
    {
        if (Vm is null || _dragPressed is null || _dragHost is null) return;
        // If a move arrives without the left button held, the pending press is dropped and later
        // moves do nothing.
        if (!e.GetCurrentPoint(_dragHost).Properties.IsLeftButtonPressed) { _dragPressed = null; return; }

        if (!_dragging)
        {
            var p = e.GetPosition(_dragHost);
            double dx = p.X - _dragStart.X, dy = p.Y - _dragStart.Y;
            // Squared distances avoid a square root. For example, dx=3 and dy=4 give 25, which is
            // not below 25, so the drag starts at exactly 5 px.
            if (dx * dx + dy * dy < DragThreshold * DragThreshold) return;
            _dragging = true;
            _dragPressed.IsDragging = true;
            // Capture keeps move and release events coming to the host even when the pointer
            // leaves it.
            e.Pointer.Capture(_dragHost);
            _dragHost.Cursor = new Avalonia.Input.Cursor(StandardCursorType.SizeAll);
        }
        ContinueDrag(e);
        e.Handled = true;
    }

    private void ContinueDrag(PointerEventArgs e)
    {
        if (Vm is null || _dragPressed is null || _dragHost is null) return;
        int count = Vm.PinnedCards.Count;
        int drag = Vm.PinnedCards.IndexOf(_dragPressed);
        if (drag < 0 || count < 2) return;

        var p = e.GetPosition(_dragHost);
        // Gives item i's centre in host coordinates, or null when i is out of range or its
        // container is missing or has zero width.
        System.Nullable<Avalonia.Point> Centre(int i)
        {
            if (i < 0 || i >= count) return null;
            var ctr = _dragHost.ContainerFromIndex(i);
            if (ctr is null || ctr.Bounds.Width <= 0) return null;
            return ctr.TranslatePoint(new Avalonia.Point(ctr.Bounds.Width / 2, ctr.Bounds.Height / 2), _dragHost);
        }
        // A missing centre counts as infinitely far away, so an absent neighbour never wins.
        double Dist(System.Nullable<Avalonia.Point> c) { if (c is not { } pp) return double.MaxValue; return ((Avalonia.Vector)(p - pp)).SquaredLength; }

        double here = Dist(Centre(drag));
        double right = Dist(Centre(drag + 1));
        double left = Dist(Centre(drag - 1));
        // The card moves at most one slot per move event, and right is checked before left. For
        // example, a card at index 2 with the pointer nearer index 3's centre goes to index 3.
        if (drag + 1 < count && right < here) { Vm.ReorderPinned(_dragPressed, drag + 1); return; }
        if (drag - 1 >= 0 && left < here) { Vm.ReorderPinned(_dragPressed, drag - 1); return; }
    }

    private void OnPinnedPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // A press that never passed the threshold is simply cleared and left unhandled, so it
        // still acts as an ordinary click.
        if (!_dragging) { _dragPressed = null; _dragHost = null; return; }
        _dragging = false;
        if (_dragPressed is not null) _dragPressed.IsDragging = false;
        _dragPressed = null;
        e.Pointer.Capture(null);
        _dragHost?.ClearValue(Avalonia.Input.InputElement.CursorProperty);
        _dragHost = null;
        e.Handled = true;
    }

    /// <summary>
    /// Climbs from the hit visual to the first Panel with class card-root whose Tag holds a card
    /// view model.
    /// </summary>
    private static LibraryItemCardViewModel? CardFromSource(Avalonia.Visual? source)
    {
        for (var v = source; v is not null; v = v.GetVisualParent())
            if (v is Panel panel && panel.Tag is LibraryItemCardViewModel vm
                && panel.Classes?.Contains("card-root") == true)
                return vm;
        return null;
    }
}
