/*
 * Builds the home screen's featured rail, section listings and rotating promotional banner in code
 * from a HomeViewModel, and rebuilds them whenever the view model's tile, section or promotion
 * collections change. Hydrate runs on DataContext change and on Loaded; it moves the collection
 * subscriptions to the current view model and schedules a rebuild. Change notifications from any
 * thread are marshalled to the UI thread, and a 60 ms debounce timer coalesces them into one
 * Rebuild. Rebuild snapshots the three collections, replaces the host panels' children with newly
 * built cards and restarts the promo rotation, whose timer is stopped on Unloaded. Clicks, keys
 * and dismiss buttons call back into view-model commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using Material.Icons.Avalonia;
using Microsoft.Extensions.Logging;
using SukiUI.Controls;
using GalteVex.V2.AppUse.Desktop;
using GalteVex.V2.Home.ViewModels;
using GalteVex.V2.Localization;
using GalteVex.V2.UI.Controls;
using GalteVex.V2.UI.Desktop.Accessibility;
using GalteVex.V2.UI.Desktop.Helpers;
using GalteVex.V2.UI.Desktop.Services;
using AvaloniaImage = Avalonia.Controls.Image;
using AvaloniaStretch = Avalonia.Media.Stretch;

namespace GalteVex.V2.UI.Desktop.Views;

public partial class HomeView : UserControl
{
    // `FeaturedHost` / `SectionsHost` / `PromoBandHost` are panels we
    // hydrate from the VM in code rather than through an `ItemsControl`
    // with data templates.
    private StackPanel? _featuredHost;
    private StackPanel? _sectionsHost;
    private SukiUI.Controls.GlassCard? _promoBand;
    private Grid? _promoBandHost;
    /// <summary>
    /// Drives promo rotation; replaced with a new timer on every advance and set to null when
    /// stopped, so a non-null value means a rotation is pending.
    /// </summary>
    private DispatcherTimer? _promoTimer;
    /// <summary>
    /// Index into both the current promo snapshot and the promo host's children, which are built in
    /// the same order; reset to 0 on each promo rebuild.
    /// </summary>
    private int _promoIndex;
    /// <summary>
    /// The view model whose collections currently carry this view's handlers, kept so Hydrate can
    /// detach them before attaching to a new one.
    /// </summary>
    private HomeViewModel? _subscribedVm;
    /// <summary>
    /// Created lazily on the first scheduled rebuild and reused afterwards; each new notification
    /// restarts its interval.
    /// </summary>
    private DispatcherTimer? _rebuildDebounce;

    public HomeView()
    {
        // The named controls below exist only after the markup is loaded, so the lookups must
        // follow this call; any lookup can still return null, which Hydrate and Rebuild check.
        AvaloniaXamlLoader.Load(this);
        _featuredHost = this.FindControl<StackPanel>("FeaturedHost");
        _sectionsHost = this.FindControl<StackPanel>("SectionsHost");
        _promoBand = this.FindControl<SukiUI.Controls.GlassCard>("PromoBand");
        _promoBandHost = this.FindControl<Grid>("PromoBandHost");
        // Hydrate can run twice for the same view model (DataContext set, then Loaded); it
        // detaches handlers from the previous view model first, so the second run does not
        // double-subscribe.
        DataContextChanged += (_, _) => Hydrate();
        Loaded += (_, _) => Hydrate();
        // Stops only the rotation timer; collection subscriptions stay attached. A later Loaded
        // re-hydrates, and that rebuild restarts the rotation.
        Unloaded += (_, _) => StopPromoTimer();

        // Runs on every attach, so the three buttons are registered again under the same keys each
        // time the view re-enters the visual tree; buttons missing from the markup are skipped.
        AttachedToVisualTree += (_, _) =>
        {
            var reg = ElementRegistry.Shared;
            var dismiss = this.FindControl<Button>("DismissWelcomeButton");
            var copyInstallId = this.FindControl<Button>("CopyInstallIdButton");
            var copyMachineId = this.FindControl<Button>("CopyMachineIdButton");
            if (dismiss is not null) reg.Register("home.dismiss-welcome", dismiss);
            if (copyInstallId is not null) reg.Register("home.copy-install-id", copyInstallId);
            if (copyMachineId is not null) reg.Register("home.copy-machine-id", copyMachineId);
        };
    }

    /// <summary>
    /// async void because it is an event handler; it does nothing when DataContext is not a
    /// HomeViewModel, and a null display value is copied as an empty string.
    /// </summary>
    async void OnCopyInstallIdClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not HomeViewModel vm)
            return;
        await InstallIdClipboard.CopyAsync(this, vm.InstallIdDisplay ?? string.Empty);
    }

    async void OnCopyMachineIdClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not HomeViewModel vm)
            return;
        await InstallIdClipboard.CopyMachineIdAsync(this, vm.MachineIdDisplay ?? string.Empty);
    }

    /// <summary>
    /// Chains to the parameterless constructor so markup and host lookups are done before
    /// DataContext is assigned, which raises DataContextChanged and triggers the first Hydrate.
    /// </summary>
    public HomeView(HomeViewModel vm) : this() => DataContext = vm;

    private void Hydrate()
    {
        // Bails out before touching any subscription when the view model or either required host
        // is missing, so _subscribedVm still refers to the last successfully wired view model.
        if (DataContext is not HomeViewModel vm || _featuredHost is null || _sectionsHost is null)
            return;

        // Unsubscribe from the previous VM before rewiring. No-op on first
        // hydrate (`_subscribedVm` starts null).
        if (_subscribedVm is { } previous)
        {
            previous.FeaturedTiles.CollectionChanged -= OnFeaturedChanged;
            previous.Sections.CollectionChanged -= OnSectionsChanged;
            previous.Promotions.CollectionChanged -= OnPromotionsChanged;
        }
        _subscribedVm = vm;

        // Rebuild whenever any tile collection changes. The async loads
        // fire AFTER this initial Hydrate(), so without this subscription
        // the rail starts empty and never refills.
        vm.FeaturedTiles.CollectionChanged += OnFeaturedChanged;
        vm.Sections.CollectionChanged += OnSectionsChanged;
        vm.Promotions.CollectionChanged += OnPromotionsChanged;

        // Builds whatever the collections already hold, because items added before this
        // subscription raised no notifications this view saw.
        RebuildOnUi();
    }

    private void OnFeaturedChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => RebuildOnUi();
    private void OnSectionsChanged (object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => RebuildOnUi();
    private void OnPromotionsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => RebuildOnUi();

    /// <summary>
    /// CollectionChanged can be raised from the thread that mutated the collection; the debounce
    /// timer and the panels must be touched on the UI thread, so off-thread calls are posted there.
    /// </summary>
    private void RebuildOnUi()
    {
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            ScheduleRebuild();
            return;
        }
        // Post queues the call instead of blocking the notifying thread until the UI thread runs
        // it.
        Avalonia.Threading.Dispatcher.UIThread.Post(ScheduleRebuild);
    }

    // Coalesces the burst of CollectionChanged notifications (Clear + Add
    // per item, across Featured/Section/Promo) into ONE rebuild.
    //
    // 60 ms is well below human-perceived latency for the welcome
    // banner / featured rail and plenty to absorb the synchronous
    // change cascade.
    private void ScheduleRebuild()
    {
        // Worked trace: notifications arriving at 0, 10 and 20 ms each restart the 60 ms interval,
        // so a single tick fires at about 80 ms and Rebuild runs once.
        _rebuildDebounce ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
        // Removing before adding keeps exactly one Tick handler no matter how many times this
        // method runs on the reused timer.
        _rebuildDebounce.Tick -= OnRebuildDebounceTick;
        _rebuildDebounce.Tick += OnRebuildDebounceTick;
        // Stop then Start restarts the countdown from zero; Start alone on a running timer would
        // not push the tick back.
        _rebuildDebounce.Stop();
        _rebuildDebounce.Start();
    }

    private void OnRebuildDebounceTick(object? _, EventArgs args)
    {
        // Stopping first makes the debounce one-shot; without it the timer would keep ticking and
        // rebuild every 60 ms.
        _rebuildDebounce!.Stop();
        Rebuild();
    }

    private void Rebuild()
    {
        // The view model may have changed or gone during the debounce delay, so it is read again
        // here instead of being captured when the rebuild was scheduled.
        if (DataContext is not HomeViewModel vm || _featuredHost is null || _sectionsHost is null)
            return;

        // Copies each collection with ToList so the building loops and the promo timer work on
        // fixed lists; later changes raise fresh notifications and schedule another rebuild
        // instead of altering these lists.
        var featuredSnap = vm.FeaturedTiles.ToList();
        var sectionsSnap = vm.Sections.ToList();
        var promosSnap = vm.Promotions.ToList();

        // All children are discarded and rebuilt on every pass; no card is reused between
        // rebuilds.
        _featuredHost.Children.Clear();
        foreach (var tile in featuredSnap)
            _featuredHost.Children.Add(BuildFeaturedCard(tile, vm));

        _sectionsHost.Children.Clear();
        foreach (var section in sectionsSnap)
            _sectionsHost.Children.Add(BuildSection(section, vm));

        RebuildPromos(vm, promosSnap);

        // Kept as info logs (not diagnostics) because they trace which tiles
        // ended up in the rendered view — i.e., what the user actually sees.
        var factory = ServiceLocator.Resolve<ILoggerFactory>();
        // ServiceLocator may yield no factory, in which case nothing is logged. A missing promo
        // host is reported as 0 children.
        factory?.CreateLogger<HomeView>().LogInformation(
            "[home-diag] Manual hydrate — featured host has {F} children, sections host has {S} children, promo host has {P} children (from VM: {Vf} featured / {Vs} sections / {Vp} promos)",
            _featuredHost.Children.Count, _sectionsHost.Children.Count,
            _promoBandHost?.Children.Count ?? 0,
            featuredSnap.Count, sectionsSnap.Count, promosSnap.Count);
    }

    // MARK: - Promotional banner

    private void RebuildPromos(HomeViewModel vm, IReadOnlyList<HomePromoBanner> promosSnap)
    {
        // Without both the outer card and its inner grid the band is left as it is, and no
        // rotation starts.
        if (_promoBand is null || _promoBandHost is null) return;

        // Stopping first keeps the old timer, whose closure holds the previous snapshot, from
        // advancing into layers that are about to be cleared and replaced.
        StopPromoTimer();

        // Hide the band when there's nothing to show.
        _promoBandHost.Children.Clear();
        if (promosSnap.Count == 0)
        {
            _promoBand.IsVisible = false;
            return;
        }
        _promoBand.IsVisible = true;

        // Build one layer per banner up front and rely on Avalonia's
        // Grid overlay (all children in the same cell) so transitions
        // are just an opacity swap. Stacked layers + animating opacity
        // gives us a simple fade-in effect without re-creating
        // Border/Image trees on every tick.
        foreach (var banner in promosSnap)
        {
            // Every layer starts transparent and ignores pointer input, so only the one made
            // active below can be seen or clicked.
            var layer = BuildPromoLayer(banner, vm);
            layer.Opacity = 0;
            layer.IsHitTestVisible = false;
            // The transition makes each later Opacity change fade over 350 ms instead of jumping.
            layer.Transitions = new Avalonia.Animation.Transitions
            {
                new Avalonia.Animation.DoubleTransition
                {
                    Property = Visual.OpacityProperty,
                    Duration = TimeSpan.FromMilliseconds(350),
                }
            };
            _promoBandHost.Children.Add(layer);
        }

        // Layer 0 is shown directly; the list is non-empty here because the empty case returned
        // above.
        _promoIndex = 0;
        var first = _promoBandHost.Children[0];
        first.Opacity = 1;
        first.IsHitTestVisible = true;

        // Passes the same snapshot the layers were built from, so indices used while rotating
        // match the host's children.
        StartPromoTimer(vm, promosSnap);
    }

    private void StartPromoTimer(HomeViewModel vm, IReadOnlyList<HomePromoBanner> promosSnap)
    {
        if (_promoBandHost is null) return;
        // With a single banner no timer is created, and that banner stays shown until the next
        // rebuild.
        if (promosSnap.Count < 2) return;

        // Dwell of the currently active banner, else the VM's rotation
        // interval, else 6 seconds.
        int seconds = promosSnap[_promoIndex].DwellSeconds ?? vm.PromoRotationSeconds;
        if (seconds <= 0)
            seconds = 6;

        // A new timer is created for each dwell because consecutive banners can have different
        // durations; the closure keeps vm and the snapshot for the next advance.
        _promoTimer = new DispatcherTimer(
            TimeSpan.FromSeconds(seconds),
            DispatcherPriority.Normal,
            (_, _) => AdvancePromo(vm, promosSnap));
        _promoTimer.Start();
    }

    private void StopPromoTimer()
    {
        _promoTimer?.Stop();
        _promoTimer = null;
    }

    private void AdvancePromo(HomeViewModel vm, IReadOnlyList<HomePromoBanner> promosSnap)
    {
        // The current timer is stopped first; StartPromoTimer at the end creates the next one with
        // the new banner's dwell.
        StopPromoTimer();
        if (_promoBandHost is null || promosSnap.Count == 0) return;
        int previous = _promoIndex;
        // Wraps around the snapshot. Example: with 3 banners, index 2 becomes (2 + 1) % 3 = 0.
        _promoIndex = (_promoIndex + 1) % promosSnap.Count;
        // The Count checks keep indexing within the host's children in case the host holds fewer
        // layers than the snapshot has banners.
        if (previous != _promoIndex && _promoBandHost.Children.Count > previous)
        {
            var prev = _promoBandHost.Children[previous];
            prev.Opacity = 0;
            prev.IsHitTestVisible = false;
        }
        if (_promoBandHost.Children.Count > _promoIndex)
        {
            var next = _promoBandHost.Children[_promoIndex];
            next.Opacity = 1;
            next.IsHitTestVisible = true;
        }
        // Restarting here, rather than using a repeating timer, lets each banner's own
        // DwellSeconds set how long it stays.
        StartPromoTimer(vm, promosSnap);
    }

    private static Avalonia.Controls.Control BuildPromoLayer(HomePromoBanner banner, HomeViewModel vm)
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(16),
            ClipToBounds = true,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch
        };

        // An empty or unparseable colour string leaves the border with no background set.
        if (!string.IsNullOrWhiteSpace(banner.BackgroundColorHex)
            && Color.TryParse(banner.BackgroundColorHex, out var bg))
        {
            card.Background = new SolidColorBrush(bg);
        }

        var grid = new Grid();

        if (banner.HasImage)
        {
            var image = new AvaloniaImage
            {
                Stretch = ParseStretch(banner.ImageFit),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch
            };
            grid.Children.Add(image);
            // The load is started and not awaited, so the layer is returned with an empty image;
            // LoadPromoImageAsync catches its own exceptions, so the discarded task never faults.
            _ = LoadPromoImageAsync(image, banner.ImageUrl);
        }

        if (banner.HasText)
        {
            var textStack = new StackPanel
            {
                Spacing = 4,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                Margin = new Avalonia.Thickness(24, 0, 60, 0)
            };

            // A parsed foreground is applied to title and message; otherwise both keep their
            // inherited foreground.
            Avalonia.Media.IBrush? fg = null;
            if (!string.IsNullOrWhiteSpace(banner.ForegroundColorHex)
                && Color.TryParse(banner.ForegroundColorHex, out var fgColor))
            {
                fg = new SolidColorBrush(fgColor);
            }

            if (!string.IsNullOrWhiteSpace(banner.Title))
            {
                var titleBlock = new TextBlock
                {
                    Text = banner.Title,
                    FontSize = 18,
                    FontWeight = Avalonia.Media.FontWeight.SemiBold,
                    TextWrapping = Avalonia.Media.TextWrapping.NoWrap,
                    TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
                };
                if (fg is not null) titleBlock.Foreground = fg;
                textStack.Children.Add(titleBlock);
            }

            if (!string.IsNullOrWhiteSpace(banner.Message))
            {
                var messageBlock = new TextBlock
                {
                    Text = banner.Message,
                    FontSize = 13,
                    Opacity = 0.9,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    MaxLines = 2,
                    TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
                };
                if (fg is not null) messageBlock.Foreground = fg;
                textStack.Children.Add(messageBlock);
            }

            grid.Children.Add(textStack);
        }

        if (banner.Dismissable)
        {
            var dismiss = new Button
            {
                Classes = { "Basic" },
                Padding = new Avalonia.Thickness(6),
                Background = Avalonia.Media.Brushes.Transparent,
                BorderThickness = new Avalonia.Thickness(0),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
                Margin = new Avalonia.Thickness(0, 6, 6, 0),
                Content = new MaterialIcon
                {
                    Kind = MaterialIconKind.Close,
                    Width = 14,
                    Height = 14
                }
            };
            // Accessible name resolved through Tr.Get when the layer is built.
            A11y.Name(dismiss, Tr.Get("Common.Dismiss"));
            // Marking the click handled, then running the dismiss command with this banner; the
            // view model's resulting Promotions change triggers a debounced rebuild through the
            // subscription set up in Hydrate.
            dismiss.Click += (_, e) =>
            {
                e.Handled = true;
                vm.DismissPromoCommand.Execute(banner);
            };
            grid.Children.Add(dismiss);
        }

        card.Child = grid;

        // Make the whole banner clickable only when there's a link
        // target.
        if (banner.HasLink)
        {
            card.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand);
            card.Focusable = true;
            // The accessible name prefers the title and falls back to the message; if both are
            // blank no name is set.
            var label = !string.IsNullOrWhiteSpace(banner.Title) ? banner.Title! : banner.Message;
            if (!string.IsNullOrWhiteSpace(label))
            {
                Avalonia.Automation.AutomationProperties.SetName(card, label);
            }
            card.PointerReleased += (_, e) =>
            {
                // Skips pointer releases a child control has already marked as handled, so only
                // releases on the banner itself open the promotion.
                if (e.Handled) return;
                vm.OpenPromoCommand.Execute(banner);
            };
            card.KeyDown += (_, e) =>
            {
                // Makes the focusable banner keyboard-activatable with Enter or Space, matching
                // the pointer behaviour.
                if (e.Key == Avalonia.Input.Key.Enter || e.Key == Avalonia.Input.Key.Space)
                {
                    e.Handled = true;
                    vm.OpenPromoCommand.Execute(banner);
                }
            };
        }

        return card;
    }

    private static async Task LoadPromoImageAsync(AvaloniaImage control, string url)
    {
        try
        {
            var loader = ServiceLocator.Resolve<IPromoImageLoader>();
            if (loader is null) return;
            // ConfigureAwait(false) lets the download resume off the UI thread, which is why the
            // Source assignment below is dispatched back to it.
            var bitmap = await loader.LoadAsync(url).ConfigureAwait(false);
            // A null bitmap leaves the image empty and the card's background visible.
            if (bitmap is null) return;
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                control.Source = bitmap;
            });
        }
        catch
        {
            // On failure the banner keeps its background colour.
        }
    }

    private static Avalonia.Media.Stretch ParseStretch(string fit)
    {
        // Blank or unrecognized values become UniformToFill; parsing ignores case, so "uniform"
        // maps to Uniform.
        if (string.IsNullOrWhiteSpace(fit)) return AvaloniaStretch.UniformToFill;
        return Enum.TryParse<AvaloniaStretch>(fit, ignoreCase: true, out var result)
            ? result
            : AvaloniaStretch.UniformToFill;
    }

    // Featured rail card: icon on top, title + subtitle, arrow at the
    // bottom, wrapped in a borderless button that opens the tile.
    private static Avalonia.Controls.Control BuildFeaturedCard(HomeFeatureTile tile, HomeViewModel vm)
    {
        var icon = new MaterialIcon
        {
            Kind = ParseGlyph(tile.Glyph),
            Width = 36,
            Height = 36,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left
        };
        // A dynamic resource brush, unlike a copied brush, follows the theme's primary colour when
        // it changes at run time.
        icon.SetDynamicResourceBrush(TemplatedControl.ForegroundProperty, "SukiPrimaryColor");

        var title = new TextBlock
        {
            Text = tile.Title,
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            FontSize = 15
        };

        var subtitle = new TextBlock
        {
            Text = tile.Subtitle,
            Opacity = 0.7,
            FontSize = 11.5,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
        };

        var arrow = new MaterialIcon
        {
            Kind = MaterialIconKind.ArrowRight,
            Width = 14,
            Height = 14,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Opacity = 0.6
        };

        var textStack = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom,
            Margin = new Avalonia.Thickness(0, 8, 0, 0)
        };
        textStack.Children.Add(title);
        textStack.Children.Add(subtitle);

        var grid = new Grid();
        // Row layout: the icon takes its natural height at the top, the text fills the middle row
        // and anchors to its bottom, and the arrow sits in the last row.
        grid.RowDefinitions = new RowDefinitions("Auto,*,Auto");
        Grid.SetRow(icon, 0);
        grid.Children.Add(icon);
        Grid.SetRow(textStack, 1);
        grid.Children.Add(textStack);
        Grid.SetRow(arrow, 2);
        grid.Children.Add(arrow);

        var card = new SukiUI.Controls.GlassCard
        {
            Width = 220,
            Height = 160,
            Padding = new Avalonia.Thickness(16),
            CornerRadius = new CornerRadius(14),
            Content = grid
        };

        // The fixed 220 x 160 glass card is wrapped in a transparent, padding-free button so the
        // whole card is the click target for OpenTileCommand.
        var button = new Button
        {
            Classes = { "Basic" },
            Padding = new Avalonia.Thickness(0),
            Background = Avalonia.Media.Brushes.Transparent,
            BorderThickness = new Avalonia.Thickness(0),
            Content = card
        };
        button.Click += (_, _) => vm.OpenTileCommand.Execute(tile);
        return button;
    }

    // Each section becomes a stack with a heading + subtitle and a
    // horizontal-wrap row of section-styled tiles. Tiles in a section
    // use a wider, shorter layout than featured rail tiles so the
    // panels feel like a directory listing rather than a marketing card.
    private static Avalonia.Controls.Control BuildSection(HomeSection section, HomeViewModel vm)
    {
        var heading = new TextBlock
        {
            Text = section.Title,
            FontSize = 18,
            FontWeight = Avalonia.Media.FontWeight.SemiBold
        };

        var subtitle = new TextBlock
        {
            Text = section.Subtitle,
            Opacity = 0.65,
            FontSize = 12
        };

        var headingStack = new StackPanel { Spacing = 2 };
        headingStack.Children.Add(heading);
        headingStack.Children.Add(subtitle);

        // Tiles wrap inside the section itself — the global Sections
        // host is a vertical stack of sections.
        var tileRow = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        // Tiles are built in section order; each one comes back as a Button whose Content is a
        // GlassCard, which the pattern below relies on.
        foreach (var t in section.Tiles)
        {
            var tileCard = BuildSectionTile(t, vm);
            // Cap the tile's width to the row's available width so a
            // single GlassCard can't push the wrapping panel out of
            // shape.
            if (tileCard is Button { Content: GlassCard inner })
            {
                // MaxWidth follows the wrap panel's current width through the converter, with "12"
                // passed as its parameter; the value updates as the row's Bounds change.
                inner.Bind(Layoutable.MaxWidthProperty, new Avalonia.Data.Binding
                {
                    Source = tileRow,
                    Path = "Bounds.Width",
                    Converter = ResponsiveConverters.AvailableWidthOrInfinity,
                    ConverterParameter = "12"
                });
            }
            tileRow.Children.Add(tileCard);
        }

        // The top margin of 16 separates consecutive sections in the vertical sections host.
        var sectionStack = new StackPanel { Spacing = 10, Margin = new Avalonia.Thickness(0, 16, 0, 0) };
        sectionStack.Children.Add(headingStack);
        sectionStack.Children.Add(tileRow);

        return sectionStack;
    }

    // Tighter tile shape used inside a section — keeps the visual
    // density higher than the featured-rail card without losing the
    // glass-card styling.
    private static Avalonia.Controls.Control BuildSectionTile(HomeFeatureTile tile, HomeViewModel vm)
    {
        var icon = new MaterialIcon
        {
            Kind = ParseGlyph(tile.Glyph),
            Width = 32,
            Height = 32
        };
        icon.SetDynamicResourceBrush(TemplatedControl.ForegroundProperty, "SukiPrimaryColor");

        var iconChip = new Border
        {
            Width = 56,
            Height = 56,
            CornerRadius = new CornerRadius(10),
            Padding = new Avalonia.Thickness(10),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Margin = new Avalonia.Thickness(0, 0, 12, 0),
            Child = icon
        };
        // The icon chip's background uses a theme resource so it tracks theme switches like the
        // icon's foreground.
        iconChip.SetDynamicResourceBrush(Border.BackgroundProperty, "SukiCardBackground");

        var title = new TextBlock
        {
            Text = tile.Title,
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            FontSize = 14,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
        };

        var subtitle = new TextBlock
        {
            Text = tile.Subtitle,
            Opacity = 0.7,
            FontSize = 12,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
        };

        var textStack = new StackPanel
        {
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Spacing = 2
        };
        textStack.Children.Add(title);
        textStack.Children.Add(subtitle);

        // Status badges (New / Updated / Preview / Pro / Coming soon),
        // stacked in the tile's top-right corner. Each badge is a small
        // rounded pill using its own accent.
        var badgeSlot = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Vertical,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Spacing = 4
        };
        // Badges are checked independently, so a tile can show several at once, stacked top to
        // bottom in this fixed order.
        if (tile.HasNewBadge) badgeSlot.Children.Add(MakeBadge("New", Avalonia.Media.Brushes.Crimson));
        if (tile.HasUpdatedBadge) badgeSlot.Children.Add(MakeBadge("Updated", new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#0078D4"))));
        if (tile.HasPreviewBadge) badgeSlot.Children.Add(MakeBadge("Preview", new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#5A5A5A"))));
        if (tile.HasProBadge) badgeSlot.Children.Add(MakeBadge("Pro", new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#8A6500"))));
        if (tile.HasComingSoonBadge) badgeSlot.Children.Add(MakeBadge("Coming soon", new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#8250DF"))));

        var grid = new Grid();
        // Columns: the icon chip and the badge stack take their natural widths, and the text takes
        // all the width that remains.
        grid.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto");
        Grid.SetColumn(iconChip, 0);
        grid.Children.Add(iconChip);
        Grid.SetColumn(textStack, 1);
        grid.Children.Add(textStack);
        Grid.SetColumn(badgeSlot, 2);
        grid.Children.Add(badgeSlot);

        var card = new SukiUI.Controls.GlassCard
        {
            Width = 360,
            Height = 100,
            Padding = new Avalonia.Thickness(14),
            CornerRadius = new CornerRadius(12),
            Content = grid
        };

        var button = new Button
        {
            Classes = { "Basic" },
            Padding = new Avalonia.Thickness(0),
            Background = Avalonia.Media.Brushes.Transparent,
            BorderThickness = new Avalonia.Thickness(0),
            Margin = new Avalonia.Thickness(0, 0, 12, 12),
            Content = card
        };
        button.Click += (_, _) => vm.OpenTileCommand.Execute(tile);
        return button;
    }

    private static Border MakeBadge(string text, Avalonia.Media.IBrush background)
    {
        // All badges share the shape and white semibold text; only the background brush passed in
        // differs.
        return new Border
        {
            Background = background,
            CornerRadius = new CornerRadius(10),
            Padding = new Avalonia.Thickness(8, 2),
            Child = new TextBlock
            {
                Text = text,
                FontSize = 10,
                Foreground = Avalonia.Media.Brushes.White,
                FontWeight = Avalonia.Media.FontWeight.SemiBold
            }
        };
    }

    // String → MaterialIconKind with a safe fallback. Unrecognized
    // values fall back to "Apps" so a typo doesn't crash the home view.
    private static MaterialIconKind ParseGlyph(string glyph)
    {
        // Parsing ignores case, and, as with any Enum.TryParse, a numeric string is also accepted
        // as an enum value; blank input skips parsing and returns Apps.
        if (!string.IsNullOrWhiteSpace(glyph) &&
            Enum.TryParse<MaterialIconKind>(glyph, ignoreCase: true, out var kind))
        {
            return kind;
        }
        return MaterialIconKind.Apps;
    }
}
