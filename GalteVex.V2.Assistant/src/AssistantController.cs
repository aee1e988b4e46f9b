using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace GalteVex.V2.Assistant;

/// <summary>
/// Owner of the desktop assistant: the character store, the presenter factory,
/// and the overlay attached to the main window. Feature code calls into this for tours
/// and narrated points; <see cref="AssistantOverlay"/> renders the results.
/// </summary>
public sealed class AssistantController
{
    private AssistantOverlay? _overlay;
    private const string InjectedHostName = "GalteVexAssistantHost";

    public AssistantCharacterStore Store { get; }
    public IAssistantPresenterFactory Factory { get; }
    public AssistantCharacter? SelectedCharacter { get; internal set; }
    public IAssistantTour? Tour { get; private set; }

    public AssistantController(AssistantCharacterStore store, IAssistantPresenterFactory factory)
    {
        Store = store;
        Factory = factory;
    }

    public bool IsRenderable(AssistantCharacter character) => character.CanRender && Factory.CanRender(character.Format);
    public System.Collections.Generic.IEnumerable<AssistantCharacter> RenderableCharacters =>
        Store.Characters.Where(IsRenderable);
    public bool HasRenderableCharacters => Store.Characters.Any(IsRenderable);

    /// <summary>Shows the assistant (and optionally starts a <see cref="IAssistantTour"/>).</summary>
    public async Task ShowAsync(IAssistantTour? tour = null)
    {
        // Tour is stored before the checks, so it stays assigned even when ShowAsync throws.
        Tour = tour;
        if (!HasRenderableCharacters)
            throw new InvalidOperationException("Import a character folder first (Help → Desktop assistant).");

        if (ResolveAssistantHost() is not { } host)
            throw new InvalidOperationException("The desktop assistant needs the main app window.");

        // The overlay is created once and reused, so later calls only reattach it to the resolved
        // host.
        _overlay ??= new AssistantOverlay(this);
        _overlay.AttachTo(host);
        _overlay.RefreshCharacters();
        _overlay.RefreshTour();

        // The tour display is refreshed both before and after StartAsync, so the first step shows
        // while starting and the started state shows afterwards.
        if (Tour != null)
            await Tour.StartAsync().ConfigureAwait(true);
        _overlay.RefreshTour();
    }

    public void Hide() => _overlay?.Detach();

    /// <summary>Re-reads the tour's current step in place.</summary>
    public void RefreshTourDisplay() => _overlay?.RefreshTour();

    /// <summary>Points at a named control.</summary>
    public Task PointAtAsync(string controlName, AssistantGesture fallbackGesture = AssistantGesture.Explain) =>
        _overlay?.PointAtByNameAsync(controlName, fallbackGesture) ?? Task.CompletedTask;

    public void PlayGesture(AssistantGesture gesture) => _overlay?.PlayGesture(gesture);

    /// <summary>
    /// The stage the assistant walks on. Prefers <see cref="OverlayLayer"/>. If missing, looks for a
    /// previously injected <see cref="Canvas"/> inside the active top level, otherwise injects a
    /// full-bleed canvas into the first panel directly under the top level.
    /// </summary>
    private static Canvas? ResolveAssistantHost()
    {
        if (ActiveTopLevel() is not Visual topLevel)
            return null;

        // OverlayLayer is checked first so an existing overlay surface is reused and nothing is
        // added to the visual tree when one exists.
        if (topLevel.GetVisualDescendants().OfType<OverlayLayer>().FirstOrDefault() is { } layer)
            return layer;

        // Looks for a canvas injected by an earlier call, matched by exact name, so repeated calls
        // reuse it instead of stacking new canvases.
        if (topLevel.GetVisualDescendants().OfType<Canvas>()
                .FirstOrDefault(c => string.Equals(c.Name, InjectedHostName, StringComparison.Ordinal)) is { } canvas)
            return canvas;

        // Only a direct visual child of the top level counts; without a Panel there, no host is
        // created and ShowAsync throws.
        if (topLevel.GetVisualChildren().OfType<Panel>().FirstOrDefault() is not { } root)
            return null;

        // A null Background keeps the canvas out of hit testing, so clicks on empty areas still
        // reach the window beneath; the maximum ZIndex draws it above the panel's other children.
        var injected = new Canvas
        {
            Name = InjectedHostName,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Background = null,
            ZIndex = int.MaxValue,
        };
        root.Children.Add(injected);
        return injected;
    }

    private static Visual? ActiveTopLevel() =>
        Application.Current?.ApplicationLifetime switch
        {
            IClassicDesktopStyleApplicationLifetime desktop =>
                desktop.Windows?.FirstOrDefault(w => w.IsActive) ?? desktop.MainWindow,
            ISingleViewApplicationLifetime { MainView: { } view } => TopLevel.GetTopLevel(view),
            _ => null,
        };
}
