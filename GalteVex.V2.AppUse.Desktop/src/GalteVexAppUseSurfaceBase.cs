/*
 * Exposes an Avalonia app's controls and main window to an external driver, which addresses each
 * control by a string key looked up in the element registry. Reads and actions on controls and
 * windows run on the UI thread through AvaloniaDispatcher.OnUiThreadAsync. Navigation, setting
 * values, invoking and key presses also run inside an AppUseActuationScope. Capability calls go to
 * CapabilitySurfaceBridge or to a CapabilityInvocationTable taken from the optional service
 * provider, with fixed JSON answers when neither is available. Subclasses describe the app through
 * BuildAppSpec, the navigator is created from its factory on first use, and failures come back as
 * result objects with short error codes instead of exceptions.
 */
using System.Globalization;
using CalriLio.Abstractions;
using CalriLio.Sdk;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Microsoft.Extensions.DependencyInjection;

namespace GalteVex.V2.AppUse.Desktop;

/// <summary>
/// Shared CalriLio surface logic; subclasses define BuildAppSpec.
/// </summary>
public abstract class GalteVexAppUseSurfaceBase : IAppUseSurface, IElementSource
{
    private readonly Func<IAppUseNavigator> _navFactory;
    private IAppUseNavigator? _navCache;

    /// <summary>
    /// Creates the navigator on first access and caches it; if the factory returns null, the cache
    /// stays null and the factory runs again on the next access.
    /// </summary>
    protected IAppUseNavigator Nav => _navCache ??= _navFactory();

    protected ElementRegistry Registry { get; }
    protected IAppUseEventChannel Events { get; }
    protected IServiceProvider? Services { get; }

    protected abstract AppSpec BuildAppSpec();

    protected GalteVexAppUseSurfaceBase(
        ElementRegistry registry,
        Func<IAppUseNavigator> navFactory,
        IAppUseEventChannel? events = null,
        IServiceProvider? services = null)
    {
        // Registry and navigator factory are required, while events and services are optional and
        // have fallbacks below.
        Registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _navFactory = navFactory ?? throw new ArgumentNullException(nameof(navFactory));
        // Without a supplied channel a fresh AppUseEventChannel is used, so PollEventsAsync and
        // ReadScreenAsync report what is recorded in this instance's own channel.
        Events = events ?? new AppUseEventChannel();
        Services = services;
    }

    /// <inheritdoc />
    public IReadOnlyCollection<string> RegisteredKeys =>
        Registry.Snapshot().Select(kv => kv.Key).ToList();

    // ====== Capability exposure ======

    /// <inheritdoc />
    public virtual Task<string> CapabilityListAsync(CancellationToken ct = default)
    {
        var s = Services;
        // With no service provider there is nothing to list, so an empty capabilities array is
        // returned instead of calling the bridge.
        return Task.FromResult(s is not null
            ? CapabilitySurfaceBridge.ListJson(s)
            : "{\"capabilities\":[]}");
    }

    /// <inheritdoc />
    public virtual Task<string> CapabilityInvokeAsync(string argumentsJson, CancellationToken ct = default)
    {
        var s = Services;
        // Without a provider the caller gets a single error chunk with code
        // capability_unsupported, in the same chunk shape the bridge answers with.
        return s is not null
            ? CapabilitySurfaceBridge.InvokeJsonAsync(s, argumentsJson, ct)
            : Task.FromResult(
                "{\"chunks\":[{\"type\":\"error\",\"errorCode\":\"capability_unsupported\"," +
                "\"text\":\"This app exposes no capabilities.\"}]}");
    }

    /// <summary>
    /// Resolved from the container on every access, not cached; it is null when there is no
    /// provider or the table type is not registered.
    /// </summary>
    private CapabilityInvocationTable? Invocations => Services?.GetService(typeof(CapabilityInvocationTable)) as CapabilityInvocationTable;

    /// <inheritdoc />
    public virtual Task<string> CapabilityStartAsync(string argumentsJson, CancellationToken ct = default)
    {
        var s = Services;
        var table = Invocations;
        // Both the provider and the table are needed because StartJson takes the provider as an
        // argument.
        return s is not null && table is not null
            ? Task.FromResult(table.StartJson(s, argumentsJson))
            : Task.FromResult("{\"error\":\"capability_unsupported\"}");
    }

    /// <inheritdoc />
    public virtual Task<string> CapabilityPollAsync(string argumentsJson, CancellationToken ct = default)
    {
        var table = Invocations;
        // The fallback marks the poll as done with an unknown_invocation error and no chunks, so a
        // polling caller sees a finished, failed invocation rather than one to keep waiting on.
        return table is not null
            ? table.PollJsonAsync(argumentsJson, ct)
            : Task.FromResult("{\"chunks\":[],\"next\":0,\"done\":true,\"error\":\"unknown_invocation\"}");
    }

    /// <inheritdoc />
    public virtual Task<string> CapabilityCancelAsync(string argumentsJson, CancellationToken ct = default)
    {
        var table = Invocations;
        // With no invocation table there is nothing to cancel, so the answer is ok false.
        return Task.FromResult(table is not null ? table.CancelJson(argumentsJson) : "{\"ok\":false}");
    }

    /// <inheritdoc />
    public Task<AppSpec> DescribeAsync(CancellationToken ct = default) =>
        Task.FromResult(BuildAppSpec());

    /// <inheritdoc />
    public virtual Task<ScreenSnapshot> ReadScreenAsync(CancellationToken ct = default) =>
        AvaloniaDispatcher.OnUiThreadAsync(() =>
        {
            // The active screen id scopes the snapshot. With active "settings", "settings.name"
            // and "app.quit" are kept, while "home.title" and "settingsx.a" are dropped because
            // the prefix includes the dot. With no navigator or no active screen, every registered
            // key is kept.
            var active = Nav?.ActiveId;
            // Ordinal key order keeps snapshots stable between calls.
            var visible = Registry.Snapshot()
                .Where(kv => active is null
                             || kv.Key.StartsWith(active + ".", StringComparison.Ordinal)
                             || kv.Key.StartsWith("app.", StringComparison.Ordinal))
                .Select(kv => new ElementState(
                    kv.Key,
                    kv.Value.GetType().Name,
                    ReadValue(kv.Value),
                    kv.Value.IsEffectivelyEnabled,
                    kv.Value.IsEffectivelyVisible,
                    TryComputeBounds(kv.Value)))
                .OrderBy(e => e.Key, StringComparer.Ordinal)
                .ToList();
            // Reads every event from sequence 0 and keeps only the names of the last ten; with
            // three recorded events all three appear.
            var eventNames = Events.Snapshot(0)
                .TakeLast(10)
                .Select(e => e.Name)
                .ToList();
            return new ScreenSnapshot(active, visible, eventNames);
        });

    /// <inheritdoc />
    public Task<AppUseResult> GetValueAsync(string controlKey, CancellationToken ct = default) =>
        AvaloniaDispatcher.OnUiThreadAsync(() =>
        {
            // A missing key and a key registered with a null control both count as unknown.
            if (!Registry.TryGet(controlKey, out var c) || c is null) return UnknownKey(controlKey);
            var v = ReadValue(c);
            // ReadValue gives null only for a content control without content or a control with no
            // automation value, so this fails as unsupported, while an empty string still counts
            // as a successful read.
            return v is null
                ? AppUseResult.Fail("unsupported", $"'{controlKey}' has no readable value")
                : AppUseResult.Success(v);
        });

    /// <inheritdoc />
    public Task<IReadOnlyList<AppUseEvent>> PollEventsAsync(int sinceSequence = 0, CancellationToken ct = default) =>
        Task.FromResult(Events.Snapshot(sinceSequence));

    /// <inheritdoc />
    public Task<LocateResult> LocateAsync(string controlKey, CancellationToken ct = default) =>
        AvaloniaDispatcher.OnUiThreadAsync(() =>
        {
            if (!Registry.TryGet(controlKey, out var c) || c is null)
                return LocateResult.Fail("unknown_key", $"'{controlKey}' is not a known element key");
            // Visibility is checked before geometry so a hidden control reports not_visible
            // instead of the more generic unsupported from a null bounds result.
            if (!c.IsEffectivelyVisible)
                return LocateResult.Fail("not_visible", $"'{controlKey}' is not visible");
            var b = TryComputeBounds(c);
            return b is not null
                ? LocateResult.Success(b, "ok")
                : LocateResult.Fail("unsupported",
                    $"'{controlKey}' has no screen geometry (not laid out, or no top-level window)");
        });

    /// <inheritdoc />
    public virtual Task<AppUseResult> NavigateAsync(string screenId, CancellationToken ct = default)
    {
        // The navigator and known-screen checks happen on the calling thread, so those failures
        // return without a hop to the UI thread.
        var nav = Nav;
        if (nav is null)
            return Task.FromResult(AppUseResult.Fail("navigation_unavailable", "navigator not bound"));
        if (!nav.KnownScreens().Contains(screenId))
            return Task.FromResult(AppUseResult.Fail("unknown_screen", $"'{screenId}' is not a known screen id"));
        return AvaloniaDispatcher.OnUiThreadAsync(() =>
        {
            // The actuation scope covers the navigation call and is disposed when the lambda
            // returns.
            using var _ = AppUseActuationScope.Begin();
            var result = nav.NavigateTo(screenId);
            // A false result from NavigateTo is reported as unknown_screen even though the id
            // passed the KnownScreens check above.
            return result
                ? AppUseResult.Success($"navigated to {screenId}")
                : AppUseResult.Fail("unknown_screen", $"'{screenId}' not found in navigator");
        });
    }

    /// <inheritdoc />
    public Task<AppUseResult> HighlightAsync(string controlKey, CancellationToken ct = default) =>
        AvaloniaDispatcher.OnUiThreadAsync(() =>
        {
            if (!Registry.TryGet(controlKey, out var c) || c is null) return UnknownKey(controlKey);
            // Highlighting here only scrolls the control into view; nothing else changes its
            // appearance.
            c.BringIntoView();
            return AppUseResult.Success($"highlighted {controlKey}");
        });

    /// <inheritdoc />
    public Task<AppUseResult> FocusAsync(string controlKey, CancellationToken ct = default) =>
        AvaloniaDispatcher.OnUiThreadAsync(() =>
        {
            if (!Registry.TryGet(controlKey, out var c) || c is null) return UnknownKey(controlKey);
            // Disabled controls are refused with the readonly code, the same code SetValueAsync
            // and InvokeAsync use.
            if (!c.IsEffectivelyEnabled) return AppUseResult.Fail("readonly", $"'{controlKey}' is disabled");
            c.Focus();
            return AppUseResult.Success($"focused {controlKey}");
        });

    /// <inheritdoc />
    public virtual Task<AppUseResult> SetValueAsync(string controlKey, string value, CancellationToken ct = default) =>
        AvaloniaDispatcher.OnUiThreadAsync(() =>
        {
            // The scope starts before the key lookup, so it is also open while failed calls
            // return.
            using var _ = AppUseActuationScope.Begin();
            if (!Registry.TryGet(controlKey, out var c) || c is null) return UnknownKey(controlKey);
            if (!c.IsEffectivelyEnabled) return AppUseResult.Fail("readonly", $"'{controlKey}' is disabled");
            // The first matching arm wins, so a control type that matches more than one pattern
            // goes to the earlier handler; ReadValue uses the same order so a value read back
            // matches what was set.
            return c switch
            {
                TextBox tb => SetText(tb, value),
                ToggleButton tg => SetToggle(tg, value, controlKey),
                NumericUpDown nud => SetNumericUpDown(nud, value, controlKey),
                SelectingItemsControl si => SetSelection(si, value, controlKey),
                RangeBase rb => SetRange(rb, value, controlKey),
                _ => AppUseResult.Fail("unsupported", $"'{controlKey}' ({c.GetType().Name}) is not a settable input")
            };
        });

    /// <inheritdoc />
    public virtual Task<AppUseResult> InvokeAsync(string controlKey, CancellationToken ct = default) =>
        AvaloniaDispatcher.OnUiThreadAsync(() =>
        {
            using var _ = AppUseActuationScope.Begin();
            if (!Registry.TryGet(controlKey, out var c) || c is null) return UnknownKey(controlKey);
            if (!c.IsEffectivelyEnabled) return AppUseResult.Fail("readonly", $"'{controlKey}' is disabled");
            // Invocation goes through the control's automation peer; controls whose peer has no
            // IInvokeProvider, or that get no peer, are reported as not invokable.
            var provider = ControlAutomationPeer.CreatePeerForElement(c)?.GetProvider<IInvokeProvider>();
            if (provider is null)
                return AppUseResult.Fail("unsupported",
                    $"'{controlKey}' ({c.GetType().Name}) is not invokable");
            provider.Invoke();
            return AppUseResult.Success($"invoked {controlKey}");
        });

    /// <inheritdoc />
    public virtual Task<AppUseResult> PressKeyAsync(string key, string modifiers, CancellationToken ct = default) =>
        AvaloniaDispatcher.OnUiThreadAsync(() =>
        {
            using var _ = AppUseActuationScope.Begin();
            // The key name is parsed case-insensitively against Avalonia's Key enum, so "a"
            // becomes Key.A; unknown names fail before any modifier is parsed.
            if (!Enum.TryParse<Key>(key, true, out var k))
                return AppUseResult.Fail("invalid_value", $"unknown key '{key}'");
            var mods = KeyModifiers.None;
            // Modifiers come as e.g. "Ctrl+Shift" or "Control,Alt".
            foreach (var m in (modifiers ?? string.Empty).Split(new[] { '+', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // "ctrl" is rewritten to the enum member name Control, so "Ctrl+Shift" yields
                // Control|Shift. Parts are split on plus, comma or space with empty parts dropped,
                // and null or empty modifiers leave None.
                if (!Enum.TryParse<KeyModifiers>(m.Equals("ctrl", StringComparison.OrdinalIgnoreCase) ? "Control" : m, true, out var km))
                    return AppUseResult.Fail("invalid_value", $"unknown modifier '{m}'");
                mods |= km;
            }
            // The target is whatever element has keyboard focus in the top level that owns the
            // root visual; no root, no top level or a focused object that is not Interactive all
            // end in not_visible.
            if ((RootVisual() is { } root ? TopLevel.GetTopLevel(root)?.FocusManager?.GetFocusedElement() : null) is not Avalonia.Interactivity.Interactive target)
                return AppUseResult.Fail("not_visible", "no element has keyboard focus");
            // KeyDown and then KeyUp are raised directly on the focused element as routed events
            // with the parsed key and modifiers; no TextInput event is raised here.
            target.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = k, KeyModifiers = mods });
            target.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyUpEvent, Key = k, KeyModifiers = mods });
            // The message echoes the caller's raw key and modifier strings, or "none" for null
            // modifiers.
            return AppUseResult.Success($"pressed {key} (modifiers={modifiers ?? "none"})");
        });

    /// <inheritdoc />
    public virtual Task<AppUseResult> ClickLinkAsync(string controlKey, CancellationToken ct = default) =>
        InvokeAsync(controlKey, ct);

    /// <inheritdoc />
    public Task<AppUseResult> MoveWindowAsync(int x, int y, CancellationToken ct = default) =>
        AvaloniaDispatcher.OnUiThreadAsync(() =>
        {
            // A Window exists only under the classic desktop lifetime; single-view lifetimes get
            // unsupported.
            var window = MainWindow();
            if (window is null)
                return AppUseResult.Fail("unsupported",
                    "window control is desktop-only; this lifetime has no Window");
            // Position is a PixelPoint, so x and y are in screen pixels.
            window.Position = new PixelPoint(x, y);
            return AppUseResult.Success($"moved to {x},{y}");
        });

    /// <inheritdoc />
    public Task<AppUseResult> ResizeWindowAsync(int width, int height, CancellationToken ct = default) =>
        AvaloniaDispatcher.OnUiThreadAsync(() =>
        {
            // Sizes are validated before looking up the window, so zero or negative sizes fail
            // even where no Window exists.
            if (width <= 0 || height <= 0)
                return AppUseResult.Fail("invalid_value",
                    $"width/height must be positive; got {width}x{height}");
            var window = MainWindow();
            if (window is null)
                return AppUseResult.Fail("unsupported",
                    "window control is desktop-only; this lifetime has no Window");
            // Width and Height are Avalonia layout units, not the pixel units MoveWindowAsync
            // uses.
            window.Width = width;
            window.Height = height;
            return AppUseResult.Success($"resized to {width}x{height}");
        });

    /// <inheritdoc />
    public Task<AppUseResult> FocusWindowAsync(CancellationToken ct = default) =>
        AvaloniaDispatcher.OnUiThreadAsync(() =>
        {
            var window = MainWindow();
            if (window is null)
                return AppUseResult.Fail("unsupported",
                    "window control is desktop-only; this lifetime has no Window");
            // Activate asks the platform to bring the window to the front and give it focus.
            window.Activate();
            return AppUseResult.Success("focused window");
        });

    /// <inheritdoc />
    public Task<AppUseResult> SetWindowStateAsync(string state, CancellationToken ct = default) =>
        AvaloniaDispatcher.OnUiThreadAsync(() =>
        {
            var window = MainWindow();
            if (window is null)
                return AppUseResult.Fail("unsupported",
                    "window control is desktop-only; this lifetime has no Window");
            // Matching is exact and case-sensitive, so "Normal" or "fullscreen" fail as
            // invalid_value.
            switch (state)
            {
                case "normal": window.WindowState = WindowState.Normal; break;
                case "minimized": window.WindowState = WindowState.Minimized; break;
                case "maximized": window.WindowState = WindowState.Maximized; break;
                default:
                    return AppUseResult.Fail("invalid_value",
                        $"unknown window state '{state}'");
            }
            return AppUseResult.Success($"window {state}");
        });

    /// <inheritdoc />
    public Task<CaptureResult> CaptureWindowAsync(string? control = null, CancellationToken ct = default) =>
        AvaloniaDispatcher.OnUiThreadAsync(() =>
        {
            Visual? target;
            if (control is null)
            {
                // With no key the whole root visual is captured: the main window on desktop or the
                // main view in single-view lifetimes.
                target = RootVisual();
            }
            else
            {
                if (Registry.TryGet(control, out var c) && c is not null)
                {
                    target = c;
                    // The visibility check comes after the lookup so an unknown key and a hidden
                    // control get distinct error codes.
                    if (!c.IsEffectivelyVisible)
                        return CaptureResult.Fail("not_visible", $"'{control}' is not visible");
                }
                else
                {
                    return CaptureResult.Fail("unknown_key", $"'{control}' is not a known element key");
                }
            }
            // Null here means no application or lifetime gave a root visual.
            if (target is null) return CaptureResult.Fail("window_hidden", "no top-level visual");
            var size = target.Bounds.Size;
            // A control that has not been measured and arranged has zero bounds and cannot be
            // rendered into a bitmap.
            if (size.Width <= 0 || size.Height <= 0)
                return CaptureResult.Fail("window_hidden", "target has zero size (not laid out yet)");
            // Fractional sizes are truncated, so bounds of 100.7 by 50.2 give a 100 by 50 bitmap.
            var pixelSize = new PixelSize((int)size.Width, (int)size.Height);
            using var bitmap = new RenderTargetBitmap(pixelSize);
            // The control is rendered into an off-screen bitmap, then encoded into the memory
            // stream whose bytes are returned with the pixel size.
            bitmap.Render(target);
            using var stream = new MemoryStream();
            bitmap.Save(stream);
            return CaptureResult.Success(stream.ToArray(),
                pixelSize.Width, pixelSize.Height, "ok");
        });

    // ====== protected helpers ======

    protected static ElementBounds? TryComputeBounds(Control c)
    {
        try
        {
            // Converts the control's local corners to screen pixels, so display scaling is
            // applied. A 100 by 40 control at scale 1.5 whose top left maps to (300,200) has its
            // bottom right at (450,260), giving bounds 300,200,150,60.
            if (!c.IsEffectivelyVisible) return null;
            var size = c.Bounds.Size;
            if (size.Width <= 0 || size.Height <= 0) return null;
            var topLeft = c.PointToScreen(new Point(0, 0));
            var bottomRight = c.PointToScreen(new Point(size.Width, size.Height));
            int w = bottomRight.X - topLeft.X;
            int h = bottomRight.Y - topLeft.Y;
            // After conversion to whole pixels a tiny control can collapse to zero width or
            // height, which is treated as having no geometry.
            if (w <= 0 || h <= 0) return null;
            return new ElementBounds(topLeft.X, topLeft.Y, w, h);
        }
        catch
        {
            return null; // Bounds best-effort: not laid out / no window / transient.
        }
    }

    /// <summary>
    /// Shared failure used by every key-based operation so unknown keys always produce the same
    /// code and message form.
    /// </summary>
    protected static AppUseResult UnknownKey(string key) =>
        AppUseResult.Fail("unknown_key", $"'{key}' is not a known element key");

    /// <summary>
    /// Arm order matters because ToggleButton is itself a ContentControl. A checked toggle reads
    /// "true" and an indeterminate one reads "false"; numbers use the invariant culture; an empty
    /// NumericUpDown reads as an empty string; a content control with null content reads as null.
    /// </summary>
    protected static string? ReadValue(Control c) =>
        c switch
        {
            TextBox tb => tb.Text ?? string.Empty,
            ToggleButton tg => (tg.IsChecked ?? false).ToString().ToLowerInvariant(),
            NumericUpDown nud => nud.Value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            SelectingItemsControl si => SelectedToken(si),
            RangeBase rb => rb.Value.ToString(CultureInfo.InvariantCulture),
            ContentControl cc => cc.Content?.ToString(),
            TextBlock tblk => tblk.Text ?? string.Empty,
            _ => ReadAutomationValue(c)
        };

    /// <summary>
    /// Last resort for other controls: the automation peer's IValueProvider value, with any
    /// exception from peer creation or the provider turned into null.
    /// </summary>
    private static string? ReadAutomationValue(Control c)
    {
        try
        {
            return ControlAutomationPeer.CreatePeerForElement(c)?
                .GetProvider<IValueProvider>()?.Value;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Items that are ContentControls, such as inline list or combo box items, are named by their
    /// content's text instead of the item object's type name; null items become an empty string.
    /// </summary>
    private static string ItemToString(object? item) =>
        item switch
        {
            null => string.Empty,
            ContentControl cc => cc.Content?.ToString() ?? string.Empty,
            _ => item.ToString() ?? string.Empty
        };

    /// <summary>
    /// When a SelectedValueBinding is set and yields a value, that value is the token; otherwise
    /// the selected item's display text is used, and no selection gives an empty string.
    /// </summary>
    private static string SelectedToken(SelectingItemsControl si)
    {
        if (si.SelectedValueBinding is not null && si.SelectedValue is not null)
            return si.SelectedValue.ToString() ?? string.Empty;
        return ItemToString(si.SelectedItem);
    }

    private static AppUseResult SetText(TextBox tb, string value)
    {
        // A null value clears the text, and the result echoes what was actually stored.
        tb.Text = value ?? string.Empty;
        return AppUseResult.Success(value ?? string.Empty);
    }

    private static AppUseResult SetToggle(ToggleButton tg, string value, string controlKey)
    {
        if (value is null)
            return AppUseResult.Fail("invalid_value",
                $"'{controlKey}' (toggle) requires 'true' or 'false'");
        // bool.TryParse ignores case and surrounding whitespace, so " True " works while "1" or
        // "yes" fail; the echoed value is always lowercase.
        if (!bool.TryParse(value, out var b))
            return AppUseResult.Fail("invalid_value",
                $"'{controlKey}' (toggle) expects 'true' or 'false'; got '{value}'");
        tg.IsChecked = b;
        return AppUseResult.Success(b.ToString().ToLowerInvariant());
    }

    private static AppUseResult SetSelection(SelectingItemsControl si, string value, string controlKey)
    {
        if (value is null)
            return AppUseResult.Fail("invalid_value",
                $"'{controlKey}' ({si.GetType().Name}) requires an index, the option id, or the visible label");
        // 1) Exact integer index
        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var idx))
        {
            // Indices are checked against ItemCount: with three items "3" fails with range 0..2,
            // and an empty list reports 0..-1.
            if (idx < 0 || idx >= si.ItemCount)
                return AppUseResult.Fail("invalid_value",
                    $"'{controlKey}' index {idx} is out of range (0..{si.ItemCount - 1})");
            si.SelectedIndex = idx;
            return AppUseResult.Success(SelectedToken(si));
        }
        // 2) SelectedValue binding wins when present (LLM-friendly option id)
        if (si.SelectedValueBinding is not null)
        {
            // The previous index is kept so a value that matches no bound item leaves the
            // selection as it was before falling through to the label search.
            var pre = si.SelectedIndex;
            si.SelectedValue = value;
            if (si.SelectedItem is not null) return AppUseResult.Success(SelectedToken(si));
            si.SelectedIndex = pre; // revert: no item bound to that value
        }
        // 3) Name fallback over the display items, ordinal then case-insensitive
        var items = si.Items;
        for (int i = 0; i < items.Count; i++)
            if (string.Equals(ItemToString(items[i]), value, StringComparison.Ordinal))
            {
                si.SelectedIndex = i;
                return AppUseResult.Success(SelectedToken(si));
            }
        for (int i = 0; i < items.Count; i++)
            if (string.Equals(ItemToString(items[i]), value, StringComparison.OrdinalIgnoreCase))
            {
                si.SelectedIndex = i;
                return AppUseResult.Success(SelectedToken(si));
            }
        return AppUseResult.Fail("invalid_value",
            $"'{controlKey}' has no item matching '{value}'; send an index, the option id, or the visible label");
    }

    private static AppUseResult SetNumericUpDown(NumericUpDown nud, string value, string controlKey)
    {
        if (value is null)
            return AppUseResult.Fail("invalid_value",
                $"'{controlKey}' (NumericUpDown) requires a numeric value");
        // NumberStyles.Number with the invariant culture allows a sign, a dot decimal point and
        // comma group separators, so "1,000.5" is 1000.5, but exponents such as "1e3" fail.
        if (!decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var d))
            return AppUseResult.Fail("invalid_value",
                $"'{controlKey}' (NumericUpDown) expects a decimal; got '{value}'");
        // Both bounds are inclusive: with Minimum 0 and Maximum 10, "10" is set and "10.01" is
        // refused without changing the control.
        if (d < nud.Minimum || d > nud.Maximum)
            return AppUseResult.Fail("invalid_value",
                $"'{controlKey}' value {d.ToString(CultureInfo.InvariantCulture)} is outside " +
                $"[{nud.Minimum.ToString(CultureInfo.InvariantCulture)}..{nud.Maximum.ToString(CultureInfo.InvariantCulture)}]");
        nud.Value = d;
        return AppUseResult.Success(d.ToString(CultureInfo.InvariantCulture));
    }

    private static AppUseResult SetRange(RangeBase rb, string value, string controlKey)
    {
        if (value is null)
            return AppUseResult.Fail("invalid_value",
                $"'{controlKey}' ({rb.GetType().Name}) requires a numeric value");
        // NumberStyles.Float allows a sign, decimal point and exponent, so "1e2" is 100, but group
        // separators such as "1,000" fail.
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
            return AppUseResult.Fail("invalid_value",
                $"'{controlKey}' ({rb.GetType().Name}) expects a double; got '{value}'");
        // Inclusive range check against the control's Minimum and Maximum; out-of-range values
        // leave the control unchanged.
        if (d < rb.Minimum || d > rb.Maximum)
            return AppUseResult.Fail("invalid_value",
                $"'{controlKey}' value {d.ToString(CultureInfo.InvariantCulture)} is outside " +
                $"[{rb.Minimum.ToString(CultureInfo.InvariantCulture)}..{rb.Maximum.ToString(CultureInfo.InvariantCulture)}]");
        rb.Value = d;
        return AppUseResult.Success(d.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Gives the main window under the desktop lifetime, the main view under a single-view
    /// lifetime, and null when there is no application or another lifetime is in use.
    /// </summary>
    private static Visual? RootVisual() =>
        Application.Current?.ApplicationLifetime switch
        {
            IClassicDesktopStyleApplicationLifetime c => c.MainWindow,
            ISingleViewApplicationLifetime s => s.MainView,
            _ => null
        };

    /// <summary>
    /// Unlike RootVisual this gives null for single-view lifetimes, which the window operations
    /// report as unsupported.
    /// </summary>
    private static Avalonia.Controls.Window? MainWindow() =>
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
}
