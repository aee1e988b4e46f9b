using System.Threading.Tasks;
using Avalonia;
using GalteVex.V2.UI.Shortcuts;

namespace GalteVex.V2.UI.Desktop.Dialogs;

/// <summary>
/// Builds the shared <see cref="ShortcutEditor"/>, saving the set on every
/// change, and shows it as a modal section (float-and-dim under an overlay
/// host, standalone window otherwise).
/// </summary>
public static class ShortcutEditorLauncher
{
    /// <summary>
    /// The returned task follows the presenter: under an overlay host or owner window it completes
    /// when the editor closes.
    /// </summary>
    public static Task ShowAsync(
        Visual? anchor,
        ShortcutSet set,
        ShortcutEditorChrome chrome,
        string title)
    {
        var editor = new ShortcutEditor(
            set.Map,
            commandLabel: c => c.Label,
            categoryLabel: category => category,
            chrome: chrome);
        // Every change is saved at once, so closing the editor needs no separate save step.
        editor.Changed += (_, _) => set.Save();
        return SettingsSectionPresenter.ShowAsync(anchor, editor.Build(), title);
    }
}
