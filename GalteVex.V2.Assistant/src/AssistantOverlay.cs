/*
 * Builds and runs a floating assistant on a host Canvas with three parts: a speech bubble holding
 * a character picker, tour text, action buttons and Back/Next; a draggable character card showing
 * the presenter's visual; and a non-interactive highlight rectangle. AttachTo adds the parts and
 * schedules default placement, and Detach removes them. RefreshTour copies the controller's
 * current tour into the bubble and rebuilds the action buttons. An action can name a control,
 * which is then searched for in the window so the card can glide beside it while the highlight
 * blinks. The pointer handlers share the drag fields, so only one drag is tracked at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
namespace GalteVex.V2.Assistant {
internal sealed class AssistantOverlay {
 private readonly AssistantController _controller;
 private readonly Border _bubble;
 private readonly Border _characterCard;
 private readonly Border _highlight;
 private Canvas _host;
 private IAssistantPresenter _presenter;
 /// <summary>
 /// Set by FarewellAndCloseAsync so repeated close clicks during the goodbye delay do nothing;
 /// AttachTo resets it.
 /// </summary>
 private bool _closing;

 private readonly ComboBox _characters;
 private readonly TextBlock _title;
 private readonly TextBlock _position;
 private readonly TextBlock _section;
 private readonly WrapPanel _actions;
 private readonly Button _previous;
 private readonly Button _next;

 /// <summary>
 /// _dragElement is non-null only between a press and a release; _dragOrigin is the pointer in host
 /// coordinates at press and _elementOrigin the element's Canvas position at press.
 /// </summary>
 private Control _dragElement;
 private Point _dragOrigin;
 private Point _elementOrigin;
 /// <summary>
 /// True while RefreshCharacters swaps the item source, so SelectionChanged does not load a
 /// character mid-update.
 /// </summary>
 private bool _suppressCharacterEvent;

 public AssistantOverlay(AssistantController controller) {
  _controller = controller;
  // Not hit-testable, so the outline never blocks clicks on the control it surrounds.
  _highlight = new Border { IsHitTestVisible = false, IsVisible = false, BorderThickness = new Thickness(3), CornerRadius = new CornerRadius(6), Background = Brushes.Transparent };
  _characterCard = new Border { Cursor = new global::Avalonia.Input.Cursor(StandardCursorType.SizeAll), Background = Brushes.Transparent };
  _characters = new ComboBox { MinWidth = 150, DisplayMemberBinding = new Binding(nameof(AssistantCharacter.Name)) };
  _title = new TextBlock { FontWeight = global::Avalonia.Media.FontWeight.SemiBold, Cursor = new global::Avalonia.Input.Cursor(StandardCursorType.SizeAll), TextWrapping = global::Avalonia.Media.TextWrapping.Wrap };
  _position = new TextBlock { FontSize = 11, Opacity = .7, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap };
  _section = new TextBlock { TextWrapping = global::Avalonia.Media.TextWrapping.Wrap, MaxWidth = 320 };
  _actions = new WrapPanel();
  _previous = new Button { Content = "◀ Back" };
  _next = new Button { Content = "Next ▶" };
  var close = new Button { Content = "✕", Padding = new Thickness(7, 2), Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
  close.Click += async (_, _) => await FarewellAndCloseAsync();
  _characters.SelectionChanged += (_, _) => { if (!_suppressCharacterEvent && _characters.SelectedItem is AssistantCharacter character) LoadCharacter(character); };
  // Back and Next await the tour's move before redrawing; with no tour the click does nothing.
  _previous.Click += async (_, _) => { var tour = _controller.Tour; if (tour != null) { await tour.PreviousAsync(); RefreshTour(); } };
  _next.Click += async (_, _) => { var tour = _controller.Tour; if (tour != null) { await tour.NextAsync(); RefreshTour(); } };
  var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
  header.Children.Add(_characters);
  Grid.SetColumn(close, 1);
  header.Children.Add(close);
  _bubble = new Border { BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(12), Padding = new Thickness(12), MaxWidth = 360, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, BoxShadow = new BoxShadows(new BoxShadow { Blur = 18, OffsetY = 5, Color = Color.FromArgb(85, 0, 0, 0) }), Child = new StackPanel { Spacing = 8, Children = { header, _title, _position, _section, _actions, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _previous, _next } } } } };
  AssistantTheme.ApplyBubble(_bubble);
  _highlight.BorderBrush = new SolidColorBrush(Color.FromRgb(76, 141, 246), 1);
  AssistantTheme.Bind(_highlight, Border.BorderBrushProperty, "SukiPrimaryColor");
  // Handle and element are the same control, so each of the bubble and the card drags itself.
  WireDrag(_bubble, _bubble);
  WireDrag(_characterCard, _characterCard);
 }

 public void AttachTo(Canvas host) {
  _closing = false; _host = host;
  // The Contains checks let AttachTo run again on the same host without adding duplicate children.
  if (!host.Children.Contains(_highlight)) host.Children.Add(_highlight);
  if (!host.Children.Contains(_bubble)) host.Children.Add(_bubble);
  if (!host.Children.Contains(_characterCard)) host.Children.Add(_characterCard);
  // Posted at Background priority so layout can run first; PlaceDefault still falls back to fixed
  // sizes if Bounds are unset.
  Dispatcher.UIThread.Post(PlaceDefault, DispatcherPriority.Background);
  if (_presenter?.HasCharacter == true) _presenter.StartIdle();
 }
 public void Detach() {
  // Idle is stopped even when the overlay is not attached.
  _presenter?.StopIdle(); if (_host == null) return;
  _host.Children.Remove(_highlight); _host.Children.Remove(_bubble); _host.Children.Remove(_characterCard);
  _host = null;
 }
 private async Task FarewellAndCloseAsync() {
  if (_closing) return; _closing = true;
  _highlight.IsVisible = false;
  _presenter?.Play(AssistantGesture.GoodBye);
  // Waits so the goodbye gesture can play before the controller hides the assistant.
  await Task.Delay(1300);
  _controller.Hide();
 }
 public void Dispose() => _presenter?.Dispose();

 private Canvas Host => _host;
 /// <summary>
 /// Prefers an OverlayLayer's AvailableSize once its width exceeds 1; otherwise uses the host's
 /// Bounds, which stay zero before layout.
 /// </summary>
 private static Size HostSize(Canvas host) {
  return host is OverlayLayer { AvailableSize.Width: > 1 } overlay
   ? overlay.AvailableSize
   : host.Bounds.Size;
 }

 public void RefreshCharacters() {
  var all = _controller.RenderableCharacters.ToList();
  _suppressCharacterEvent = true;
  _characters.ItemsSource = all;
  // Keeps the current character if it is still renderable, else the first one, or null when the
  // list is empty.
  _characters.SelectedItem = _controller.SelectedCharacter is { } selected && all.Contains(selected)
   ? selected
   : all.FirstOrDefault();
  _suppressCharacterEvent = false;
  // Loaded explicitly because the selection event was suppressed; LoadCharacter returns early when
  // this character already has a presenter.
  if (_characters.SelectedItem is AssistantCharacter character) LoadCharacter(character);
 }
 public void RefreshTour() {
  // Hiding the highlight also ends a running ShowHighlightAsync blink, whose loop checks
  // IsVisible.
  _highlight.IsVisible = false;
  var tour = _controller.Tour;
  _title.Text = tour?.Title ?? "Desktop assistant";
  _position.Text = tour?.PositionText ?? "";
  _position.IsVisible = !string.IsNullOrWhiteSpace(_position.Text);
  _section.Text = tour?.SectionText ?? "Open Help to start a guided tour, or drag me anywhere.";
  _previous.IsEnabled = tour?.CanGoPrevious == true;
  _next.IsEnabled = tour?.CanGoNext == true;
  // Without a tour the navigation buttons are hidden, not just disabled.
  _previous.IsVisible = _next.IsVisible = tour != null;
  RebuildActions(tour);
  _presenter?.Play(AssistantGesture.Explain);
 }

 private void LoadCharacter(AssistantCharacter character) {
  // Only skips when a presenter exists, so the first load of an already-selected character still
  // builds one.
  if (_controller.SelectedCharacter is { } selected && selected == character && _presenter != null) return;
  var presenter = _controller.Factory.Create(character);
  // If the factory returns null, the current presenter and selection are left as they are.
  if (presenter == null) return;
  _presenter?.Dispose();
  _presenter = presenter;
  _controller.SelectedCharacter = character;
  _characterCard.Child = _presenter.Visual;
  // Failures in Load or StartIdle are swallowed; the new presenter stays installed.
  try {
   _presenter.Load(character);
   if (_host != null) _presenter.StartIdle();
  } catch { }
 }

 private void RebuildActions(IAssistantTour tour) {
  _actions.Children.Clear();
  if (tour == null) return;
  foreach (var action in tour.Actions) {
   var button = new Button { Content = action.Label, Margin = new Thickness(0, 0, 8, 8) };
   button.Click += async (_, _) => await PerformAsync(action);
   _actions.Children.Add(button);
  }
  _actions.IsVisible = _actions.Children.Count > 0;
 }
 private async Task PerformAsync(AssistantAction action) {
  var tour = _controller.Tour; if (tour == null) return;
  AssistantActionResult result;
  // An exception from the tour action ends the handler with no gesture.
  try { result = await tour.PerformAsync(action); } catch { return; }
  // If the named control is not found, the result's gesture plays instead of moving the card.
  if (!string.IsNullOrWhiteSpace(result.HighlightControl) && TryFindControl(result.HighlightControl) is { } target) await MoveCharacterToAsync(target);
  else _presenter?.Play(result.Gesture);
 }
 internal async Task PointAtByNameAsync(string controlName, AssistantGesture fallbackGesture) {
  if (TryFindControl(controlName) is { } target) { await MoveCharacterToAsync(target); return; }
  _presenter?.Play(fallbackGesture);
 }
 internal void PlayGesture(AssistantGesture gesture) => _presenter?.Play(gesture);
 private async Task MoveCharacterToAsync(Control target) {
  // TranslatePoint gives null when the target shares no visual tree with the host; the card then
  // just plays Explain.
  if (Host == null || target.TranslatePoint(new Point(0, 0), Host) is not { } point) { _presenter?.Play(AssistantGesture.Explain); return; }
  var size = target.Bounds.Size;
  var hostSize = HostSize(Host);
  // The highlight blink is not awaited, so it runs while the card is moving.
  _ = ShowHighlightAsync(point, size);
  var width = _characterCard.Bounds.Width > 1 ? _characterCard.Bounds.Width : 140;
  var height = _characterCard.Bounds.Height > 1 ? _characterCard.Bounds.Height : 140;
  var pointRight = true;
  // The card goes 16 px left of the target and points right; if that is under 8 px it goes to the
  // right and points left. Example: target X=100, card 140 wide gives x=-56, so x becomes 100 +
  // target width + 16.
  var x = point.X - width - 16;
  if (x < 8) { x = point.X + size.Width + 16; pointRight = false; }
  x = Clamp(x, 8, Math.Max(8, hostSize.Width - width - 8));
  // Vertically centred on the target and kept 8 px from the edges; Math.Max keeps the upper bound
  // at least 8 when the host is smaller than the card.
  var y = Clamp(point.Y + (size.Height - height) / 2, 8, Math.Max(8, hostSize.Height - height - 8));
  await AnimateAsync(_characterCard, x, y);
  _presenter?.Play(pointRight ? AssistantGesture.PointRight : AssistantGesture.PointLeft);
 }
 private async Task ShowHighlightAsync(Point tl, Size size) {
  Canvas.SetLeft(_highlight, tl.X - 4); Canvas.SetTop(_highlight, tl.Y - 4);
  _highlight.Width = size.Width + 8; _highlight.Height = size.Height + 8;
  _highlight.IsVisible = true;
  // Two dim-and-restore cycles of 320 ms each, ending early once the highlight is hidden.
  for (var i = 0; i < 2 && _highlight.IsVisible; i++) { _highlight.Opacity = .35; await Task.Delay(160); _highlight.Opacity = 1; await Task.Delay(160); }
 }
 private static async Task AnimateAsync(Control element, double toX, double toY) {
  var fromX = Canvas.GetLeft(element); var fromY = Canvas.GetTop(element);
  // Canvas.GetLeft/GetTop give NaN if never set; starting at the target makes the element jump
  // straight there.
  if (double.IsNaN(fromX)) fromX = toX;
  if (double.IsNaN(fromY)) fromY = toY;
  for (var i = 1; i <= 24; i++) {
   // Cubic ease-out over 24 steps of about 14 ms: at i=12, t = 1 - 0.5³ = 0.875.
   var t = 1 - Math.Pow(1 - i / 24d, 3);
   Canvas.SetLeft(element, fromX + (toX - fromX) * t);
   Canvas.SetTop(element, fromY + (toY - fromY) * t);
   await Task.Delay(14);
  }
 }
 private void PlaceDefault() {
  if (Host is not { } host) return;
  var size = HostSize(host);
  var width = _characterCard.Bounds.Width > 1 ? _characterCard.Bounds.Width : 140;
  var height = _characterCard.Bounds.Height > 1 ? _characterCard.Bounds.Height : 140;
  var bubbleWidth = _bubble.Bounds.Width > 1 ? _bubble.Bounds.Width : 320;
  var bubbleHeight = _bubble.Bounds.Height > 1 ? _bubble.Bounds.Height : 180;
  // Card sits 24 px in from the bottom-right corner. Example: host 1000×700 and card 140×140 give
  // (836, 536); a 180-tall bubble then sits at y = 536 - 180 - 12 = 344.
  var characterX = Math.Max(8, size.Width - width - 24);
  var characterY = Math.Max(8, size.Height - height - 24);
  Canvas.SetLeft(_characterCard, characterX);
  Canvas.SetTop(_characterCard, characterY);
  var bubbleX = Math.Max(8, size.Width - bubbleWidth - 24);
  var bubbleY = Math.Max(8, characterY - bubbleHeight - 12);
  Canvas.SetLeft(_bubble, bubbleX);
  Canvas.SetTop(_bubble, bubbleY);
 }
 private Control TryFindControl(string name) {
  // Searches the entire top-level window, not just the host, returning the first control with an
  // exactly matching Name; the bubble, its contents and the card itself are skipped.
  if (_host == null || TopLevel.GetTopLevel(_host) is not { } root) return null;
  return root.GetVisualDescendants().OfType<Control>().FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.Ordinal) && c != _bubble && c != _characterCard && !_bubble.IsVisualAncestorOf(c));
 }
 private static double Clamp(double v, double lo, double hi) => v < lo ? lo : v > hi ? hi : v;

 /// <summary>
 /// Walks up from the pressed element so clicks inside buttons, the combo box or text boxes do not
 /// start a drag.
 /// </summary>
 private static bool IsInteractive(object source) {
  for (Visual current = source as Visual; current != null; current = current.GetVisualParent())
   if (current is Button or ComboBox or TextBox) return true;
  return false;
 }
 private void WireDrag(Control handle, Control element) {
  handle.PointerPressed += (_, e) => BeginDrag(element, handle, e);
  handle.PointerMoved += (_, e) => ContinueDrag(e);
  handle.PointerReleased += EndDrag;
 }
 private void BeginDrag(Control element, Control handle, PointerPressedEventArgs e) {
  // Only left-button presses while attached start a drag.
  if (_host == null || !e.GetCurrentPoint(handle).Properties.IsLeftButtonPressed) return;
  if (IsInteractive(e.Source)) return;
  _dragElement = element;
  _dragOrigin = e.GetPosition(_host);
  var left = Canvas.GetLeft(element); var top = Canvas.GetTop(element);
  // An unset Canvas position counts as 0.
  _elementOrigin = new Point(double.IsNaN(left) ? 0 : left, double.IsNaN(top) ? 0 : top);
  // Capture keeps move events arriving when the pointer leaves the handle during a fast drag.
  e.Pointer.Capture(handle);
 }
 private void ContinueDrag(PointerEventArgs e) {
  if (_dragElement == null || _host == null) return;
  var point = e.GetPosition(_host);
  var x = _elementOrigin.X + (point.X - _dragOrigin.X);
  var y = _elementOrigin.Y + (point.Y - _dragOrigin.Y);
  var size = HostSize(_host);
  // Unlike MoveCharacterToAsync, a drag may reach the host edge with no margin.
  x = Clamp(x, 0, Math.Max(0, size.Width - _dragElement.Bounds.Width));
  y = Clamp(y, 0, Math.Max(0, size.Height - _dragElement.Bounds.Height));
  Canvas.SetLeft(_dragElement, x); Canvas.SetTop(_dragElement, y);
 }
 /// <summary>
 /// Release ends any drag and drops pointer capture.
 /// </summary>
 private void EndDrag(object sender, PointerReleasedEventArgs e) { _dragElement = null; e.Pointer.Capture(null); }
}
}
