using CalriLio.Abstractions;
using GalteVex.V2.AppUse.Desktop;
using GalteVex.V2.UI.Desktop.ViewModels;

namespace GalteVex.V2.UI.Desktop.AppUse;

/// <summary>
/// Shell navigation adapter. Resolves the shell ViewModel on every call, so it works
/// before the shell exists and always talks to the current instance.
/// </summary>
internal sealed class ShellNavigatorAdapter(Func<ShellViewModel?> shellFactory) : IAppUseNavigator
{
    public string? ActiveId => shellFactory()?.ActivePage?.Id;

    public bool NavigateTo(string screenId)
    {
        var shell = shellFactory();
        if (shell is null)
            return false;
        shell.NavigateTo(screenId);
        // Success means the requested page is now active, compared case-insensitively. An unknown
        // id therefore returns false rather than throwing.
        return string.Equals(shell.ActivePage?.Id, screenId, StringComparison.OrdinalIgnoreCase);
    }

    public IReadOnlyList<string> KnownScreens()
    {
        var shell = shellFactory();
        if (shell is null)
            return [];
        // Header entries are section labels, not navigable pages, so they are excluded.
        return shell.Pages.Where(static p => !p.IsHeader).Select(static p => p.Id).ToList();
    }
}
