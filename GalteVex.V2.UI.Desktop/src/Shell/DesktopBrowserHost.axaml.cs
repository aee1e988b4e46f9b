using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using GalteVex.V2.UI.Controls;
using GalteVex.V2.UI.Desktop.Composition;
using GalteVex.V2.UI.Desktop.ViewModels;
using GalteVex.V2.UI.Dialogs;

namespace GalteVex.V2.UI.Desktop.Shell;

/// <summary>
/// The shell without window chrome: the menu of pages, the active page at the UI scale, the toasts and the
/// overlay layer that dialogs (and the issue reports it joins) find through <see cref="OverlayHostLocator"/>. The desktop window hosts it;
/// a single-view (browser) lifetime shows it directly.
/// </summary>
public partial class DesktopBrowserHost : UserControl, IOverlayHost
{
    private readonly ShellViewModel _shell;
    private readonly ListBox _menu;
    private readonly LayoutTransformControl _scaledPage;
    private readonly Panel _overlayLayer;
    private readonly Image _titleBarLogo;

    /// <summary>For the XAML loader and designers: a host over an empty shell.</summary>
    public DesktopBrowserHost() : this(new ShellViewModel())
    {
    }

    public DesktopBrowserHost(ShellViewModel shell)
    {
        // The XAML must be loaded before FindControl. The "!" assumes these names exist in it.
        AvaloniaXamlLoader.Load(this);
        _shell = shell;
        _menu = this.FindControl<ListBox>("Menu")!;
        _scaledPage = this.FindControl<LayoutTransformControl>("ScaledPage")!;
        _overlayLayer = this.FindControl<Panel>("OverlayLayer")!;
        _titleBarLogo = this.FindControl<Image>("TitleBarLogo")!;
        DataContext = shell;

        shell.Pages.CollectionChanged += (_, _) => RefreshMenu();
        shell.PropertyChanged += OnShellPropertyChanged;
        RefreshMenu();
        ApplyUiScale();
        // When no service provider resolves, issue tracking is not joined.
        ServiceLocator.Resolve<IServiceProvider>()?.JoinIssueTracking(shell, this);
    }

    public void SetTitleBarLogo(Bitmap logo)
    {
        _titleBarLogo.Source = logo;
        _titleBarLogo.IsVisible = true;
    }

    private void RefreshMenu()
    {
        // Header pages and pages hidden from the menu are left out. A new list is built on every
        // change.
        _menu.ItemsSource = _shell.Pages.Where(p => !p.IsHeader && !p.HideFromMenu).ToList();
        _menu.SelectedItem = _shell.ActivePage;
    }

    private void OnShellPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ShellViewModel.ActivePage))
            _menu.SelectedItem = _shell.ActivePage;
        else if (e.PropertyName == nameof(ShellViewModel.UiScale))
            ApplyUiScale();
    }

    private void OnMenuSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The reference check stops a selection set from ActivePage from navigating again.
        if (_menu.SelectedItem is ShellPage page && !ReferenceEquals(page, _shell.ActivePage))
            _shell.NavigateTo(page.Id);
    }

    private void OnIssueInboxClick(object? sender, RoutedEventArgs e) => _shell.OpenIssueInboxAsync?.Invoke();

    private void ApplyUiScale() => _scaledPage.LayoutTransform = new ScaleTransform(_shell.UiScale, _shell.UiScale);

    /// <summary>Shows <paramref name="content"/> centred over a dim backdrop; Escape or a backdrop click closes it.</summary>
    public IOverlayHandle ShowOverlay(Control content)
    {
        var backdrop = new Border { Background = new SolidColorBrush(Colors.Black, 0.45) };
        // Only stretched content is centred. Explicit alignments are kept.
        if (content.HorizontalAlignment == HorizontalAlignment.Stretch)
            content.HorizontalAlignment = HorizontalAlignment.Center;
        if (content.VerticalAlignment == VerticalAlignment.Stretch)
            content.VerticalAlignment = VerticalAlignment.Center;
        // The backdrop sits under the content. The 32-pixel margin keeps the card off the edges.
        var layer = new Panel { Children = { backdrop, new Border { Margin = new Thickness(32), Child = content } } };
        var handle = new OverlayHandle(this, layer);
        backdrop.PointerPressed += (_, _) => handle.Close();
        _overlayLayer.Children.Add(layer);
        _overlayLayer.IsVisible = true;
        return handle;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Escape closes only the topmost overlay, found through the Tag each handle puts on its
        // layer.
        if (e.Key == Key.Escape && _overlayLayer.Children.LastOrDefault() is Panel { Tag: OverlayHandle top })
        {
            top.Close();
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }

    private void Remove(Panel layer)
    {
        _overlayLayer.Children.Remove(layer);
        // The layer is hidden once no overlays are left.
        _overlayLayer.IsVisible = _overlayLayer.Children.Count > 0;
    }

    private sealed class OverlayHandle : IOverlayHandle
    {
        private readonly DesktopBrowserHost _host;
        private readonly Panel _layer;
        /// <summary>
        /// Continuations of Closed run asynchronously, not inline inside Close or the click handler
        /// that called it.
        /// </summary>
        private readonly TaskCompletionSource _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public OverlayHandle(DesktopBrowserHost host, Panel layer)
        {
            _host = host;
            _layer = layer;
            // Lets OnKeyDown find the handle of the topmost layer.
            layer.Tag = this;
        }

        public Task Closed => _closed.Task;

        public void Close()
        {
            // A second Close does nothing, so the button handlers and the backdrop or Escape can
            // all call it.
            if (_closed.Task.IsCompleted)
                return;
            _host.Remove(_layer);
            _closed.TrySetResult();
        }
    }
}
