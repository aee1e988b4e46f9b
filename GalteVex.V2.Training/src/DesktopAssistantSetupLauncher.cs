/*
 * Opens the assistant character setup dialog on the desktop and tells listeners when it closes.
 * IsSetUp reloads the character store and reports whether it holds any characters. OpenSetup shows
 * the dialog with a TrainingViewModel resolved from the service provider as its data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using GalteVex.V2.Assistant;
using GalteVex.V2.Core.Assistant;
using Microsoft.Extensions.DependencyInjection;

namespace GalteVex.V2.Training;

/// <summary>
/// Desktop IAssistantSetupLauncher: opens the setup dialog inside this assembly and
/// raises Changed when it closes, so the shared chat surface can react.
/// </summary>
public sealed class DesktopAssistantSetupLauncher : IAssistantSetupLauncher
{
    private readonly IServiceProvider _sp;
    private readonly AssistantCharacterStore _store;

    public DesktopAssistantSetupLauncher(IServiceProvider sp, AssistantCharacterStore store)
    {
        _sp = sp;
        _store = store;
    }

    public bool IsSetUp
    {
        get
        {
            // Refresh errors are swallowed, so the check falls back to whatever characters the
            // store already holds.
            try { _store.Refresh(); } catch { }
            return _store.Characters.Count > 0;
        }
    }

    public event EventHandler? Changed;

    public void OpenSetup()
    {
        // Outside a classic desktop lifetime, or when no TrainingViewModel is registered, nothing
        // opens and Changed is never raised.
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime d)
            return;
        var host = _sp.GetService<TrainingViewModel>();
        if (host == null)
            return;
        var owner = d.MainWindow;
        var window = new GalteVex.V2.Training.Views.CharacterSetupDialog { DataContext = host };
        if (owner != null)
            window.RequestedThemeVariant = owner.ActualThemeVariant;
        // Changed fires on every close, whether or not setup finished. Listeners should re-read
        // IsSetUp.
        window.Closed += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
        // Modal over the main window when one exists; otherwise a modeless window.
        if (owner != null)
            window.ShowDialog(owner);
        else
            window.Show();
    }
}
