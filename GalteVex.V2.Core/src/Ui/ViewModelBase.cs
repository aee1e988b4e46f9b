using CommunityToolkit.Mvvm.ComponentModel;
using GalteVex.V2.Localization;

namespace GalteVex.V2.Core.Ui;

/// <summary>
/// Base of a shell page's view model: its strings, the status bar, and the page's validity,
/// reset and entry.
/// </summary>
public abstract class ViewModelBase(ILocalizationService? localization = null, IStatusBarPresence? statusBar = null)
    : ObservableObject
{
    protected ILocalizationService? Localization { get; } = localization;

    protected IStatusBarPresence? StatusBar { get; } = statusBar;

    /// <summary>True when the page's input can be acted on.</summary>
    public virtual bool IsValid => true;

    /// <summary>True when the page can be shown at once, without a loading state.</summary>
    public virtual bool MountsReady => false;

    /// <summary>Returns the page to its initial state.</summary>
    public virtual Task ResetAsync() => Task.CompletedTask;

    /// <summary>Called each time the page is entered.</summary>
    public virtual Task OnEnterAsync(NavigationContext ctx) => Task.CompletedTask;
}
