using System;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using Material.Icons;

namespace GalteVex.V2.UI.Desktop.ViewModels;

/// <summary>
/// One navigable page hosted by the shell (the navigation menu). A normal page has a single
/// <see cref="Content"/>. When <see cref="SupportsTiling"/> is set, <see cref="Content"/> is a root
/// container that gathers a sibling dashboard tile (mounted via <c>GetApplicationContent</c>) and a
/// Tiling page, so flipping between them swaps a single root control (same Avalonia visual-parent
/// constraint as page navigation, applied within a page). A page may instead carry a
/// <c>ContentBuilder</c> that constructs a heavyweight <see cref="Content"/> (e.g. the Validation
/// Module’s tiling host with live runs) only when the page is actually opened; <see cref="EnsureContentBuilt"/>
/// performs that once, off app startup.
/// </summary>
public sealed partial class ShellPage : ObservableObject
{
    public string Id { get; init; } = string.Empty;

    public string LocalizationKey { get; init; } = string.Empty;

    /// <summary>
    /// Observable, unlike the init-only LocalizationKey, so the menu label can change after the
    /// page is created.
    /// </summary>
    [ObservableProperty]
    private string _displayName = string.Empty;

    [ObservableProperty]
    private MaterialIconKind _icon;

    [ObservableProperty]
    private int _index;

    /// <summary>
    /// Observable, so a build in EnsureContentBuilt after the page is bound still reaches the host
    /// view.
    /// </summary>
    [ObservableProperty]
    private Control? _content;

    /// <summary>
    /// Deferred composition: when <see cref="Content"/> is null this builds it (once) before the page is shown.
    /// Lets a page (e.g. the Validation Module’s tiling host) warm up off app startup — only when first opened.
    /// </summary>
    public Func<Control>? ContentBuilder { get; init; }

    /// <summary>
    /// Ensures <see cref="Content"/> exists, building it via <see cref="ContentBuilder"/> if needed.
    /// Returns false when there is neither content nor a builder (an empty page).
    /// </summary>
    public bool EnsureContentBuilt()
    {
        // Content set at creation or by an earlier build takes precedence, and the builder is not
        // called again.
        if (Content is not null)
        {
            return true;
        }

        if (ContentBuilder is null)
        {
            return false;
        }

        // Assigning through the generated property raises PropertyChanged, so a view bound to
        // Content shows the built control. If the builder returns null, Content stays null and the
        // next call runs the builder again, so it runs only once when it returns a control.
        Content = ContentBuilder();
        return Content is not null;
    }

    public bool HideFromMenu { get; init; }

    public bool SupportsTiling { get; init; }

    /// <summary>Menu group this page belongs to (e.g. "p4.section.galtevex"); null or empty = ungrouped (always shown).</summary>
    public string? Section { get; init; }

    /// <summary>True for a menu group header — a non-selectable, bold, provider-colored label.</summary>
    public bool IsHeader { get; init; }

    /// <summary>True for an experimental Field App: selecting it shows its control in the right side panel and keeps the main content.</summary>
    public bool OpensInSidePanel { get; init; }

    /// <summary>True for a discovered sibling Avalonia app (not an internal page): selecting it launches the remote app via App launcher.</summary>
    public bool IsSiblingApp { get; init; }

    /// <summary>Launch descriptor for a sibling item (set when <see cref="IsSiblingApp"/> is true).</summary>
    public GalteVex.V2.AppLauncher.AppLaunchDescriptor? SiblingDescriptor { get; init; }

    /// <summary>Fallback URL opened when a sibling cannot be launched (its family frontend).</summary>
    public string? SiblingFallbackUrl { get; init; }

    /// <summary>Non-empty for an OPEN-IN-ANOTHER-TAB entry: selecting it calls shell.openExternal(url) and never navigates in-shell.</summary>
    public string? ExternalUrl { get; init; }
}
