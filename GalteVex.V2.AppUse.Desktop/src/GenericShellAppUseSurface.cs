/*
 * Describes an Avalonia application as an AppSpec and reports live screen state. BuildAppSpec
 * merges contributor-declared elements with elements derived from registered controls, then
 * collects screens from contributors, the navigator and element screen names. ReadScreenAsync runs
 * on the UI thread, picks the open dialog or the navigator's active screen, and reports the
 * matching controls plus recent event names.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using CalriLio.Abstractions;
using GalteVex.V2.AppUse;
namespace GalteVex.V2.AppUse.Desktop;
public class GenericShellAppUseSurface : GalteVexAppUseSurfaceBase
{
    private readonly string _appName;
    private readonly string _appVersion;
    private readonly IReadOnlyList<IAppUseSpecContributor> _contributors;
    public GenericShellAppUseSurface(
        string appName, string appVersion, ElementRegistry registry,
        Func<IAppUseNavigator> navFactory, IAppUseEventChannel events,
        IEnumerable<IAppUseSpecContributor>? contributors = null,
        IServiceProvider? services = null)
        : base(registry, navFactory, events, services)
    { _appName = appName; _appVersion = appVersion;
      _contributors = contributors?.ToList() ?? new List<IAppUseSpecContributor>(); }
    protected override AppSpec BuildAppSpec()
    {
        // A registered control whose key a contributor already declares is not derived again.
        var declaredElements = _contributors.SelectMany(c => c.Elements).ToList();
        var declaredKeys = new HashSet<string>(declaredElements.Select(e => e.Key), StringComparer.Ordinal);
        IEnumerable<AppElement> derived = Registry.Snapshot()
            .Where(kv => kv.Value is not null && !declaredKeys.Contains(kv.Key))
            .Select(kv => DeriveElement(kv.Key, kv.Value));
        // Declared elements come first, so on a duplicate key the first declared one wins; sorting
        // by key gives a stable order.
        var elements = declaredElements.Concat(derived)
            .GroupBy(e => e.Key, StringComparer.Ordinal).Select(g => g.First())
            .OrderBy(e => e.Key, StringComparer.Ordinal).ToList();
        // Screens: union of declared + discovered (nav scenes) + screens synthesized from element keys.
        var screens = new List<AppScreen>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var s in _contributors.SelectMany(c => c.Screens))
            if (seen.Add(s.Id)) screens.Add(s);
        // If Nav is null no navigator screens are added; otherwise titles come from Prettify.
        foreach (var sid in Nav?.KnownScreens() ?? Array.Empty<string>())
            if (seen.Add(sid)) screens.Add(new AppScreen(sid, Prettify(sid), string.Empty));
        foreach (var e in elements)
            if (!string.Equals(e.Screen, "app", StringComparison.Ordinal) && seen.Add(e.Screen))
                screens.Add(new AppScreen(e.Screen, Prettify(e.Screen), string.Empty));
        var events = _contributors.SelectMany(c => c.Events).GroupBy(e => e.Name, StringComparer.Ordinal).Select(g => g.First()).ToList();
        var flows = _contributors.SelectMany(c => c.Flows).ToList();
        return AppSpec.Build(_appName, _appVersion, screens, elements, events, flows, null);
    }
    public override Task<ScreenSnapshot> ReadScreenAsync(CancellationToken ct = default)
        => AvaloniaDispatcher.OnUiThreadAsync(() =>
        {
            // A tracked dialog outranks the navigator screen; with neither, active is null and
            // every registered control is reported.
            var active = AppUseDialogTracker.Shared.CurrentDialogId ?? Nav?.ActiveId;
            var elements = Registry.Snapshot()
                .Where(kv => active is null || kv.Key.StartsWith(active + ".", StringComparison.Ordinal)
                    || kv.Key.StartsWith("app.", StringComparison.Ordinal))
                .Select(kv => new ElementState(kv.Key, kv.Value!.GetType().Name,
                    ReadValue(kv.Value!), kv.Value!.IsEffectivelyEnabled, kv.Value!.IsEffectivelyVisible,
                    TryComputeBounds(kv.Value!)))
                .OrderBy(e => e.Key, StringComparer.Ordinal).ToList();
            // Only the names of the last ten buffered events are reported.
            var recent = Events.Snapshot(0).TakeLast(10).Select(e => e.Name).ToList();
            return new ScreenSnapshot(active, elements, recent);
        });
    private static AppElement DeriveElement(string key, Control c)
    {
        // Example: "app.menu" gives "app", "login.user" gives "login", and a dotless key is its
        // own screen.
        var screen = key.StartsWith("app.", StringComparison.Ordinal) ? "app"
            : key.Contains('.', StringComparison.Ordinal) ? key[..key.IndexOf('.', StringComparison.Ordinal)] : key;
        // Cases match in order; ToggleButton derives from Button, so toggles get set_value rather
        // than invoke.
        string[] intents = c switch
        {
            TextBox => new[] { "set_value", "focus" },
            ToggleButton => new[] { "set_value" },
            SelectingItemsControl => new[] { "set_value", "focus" },
            NumericUpDown or RangeBase => new[] { "set_value" },
            Button => new[] { "invoke" },
            _ => Array.Empty<string>(),
        };
        return new AppElement(key, screen, c.GetType().Name, string.Empty, Array.Empty<string>(), null, intents, false);
    }
    private static string Prettify(string id)
    {
        // Example: "user-settings.main" becomes "User Settings Main"; empty pieces from doubled
        // separators are dropped.
        var words = id.Split('-', '.').Where(w => w.Length > 0)
            .Select(w => char.ToUpper(w[0], System.Globalization.CultureInfo.InvariantCulture) + w[1..]);
        return string.Join(' ', words);
    }
}
/// <summary>
/// Implementers must supply screens and elements; events and flows default to empty.
/// </summary>
public interface IAppUseSpecContributor
{
    IEnumerable<AppScreen> Screens { get; }
    IEnumerable<AppElement> Elements { get; }
    IEnumerable<AppEvent> Events => Array.Empty<AppEvent>();
    IEnumerable<AppFlow> Flows => Array.Empty<AppFlow>();
}
