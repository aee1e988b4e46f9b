using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media.Imaging;
using GalteVex.V2.Core.Settings;
using GalteVex.V2.Core.Shortcuts;
using GalteVex.V2.UI.Controls;
using GalteVex.V2.UI.Desktop.AppUse;
using GalteVex.V2.UI.Desktop.FileAssociation;
using GalteVex.V2.UI.Desktop.Updates;
using GalteVex.V2.UI.Desktop.ViewModels;
using GalteVex.V2.UI.Dialogs;

namespace GalteVex.V2.UI.Desktop.Shell;

/// <summary>
/// The main window: the shell (<see cref="DesktopBrowserHost"/>) in window chrome, titled after the active
/// page. Its size and place are remembered; once open it runs the start-up jobs that need a window.
/// </summary>
public class DesktopShellWindow : Window, IOverlayHost
{
    private readonly DesktopBrowserHost _host;

    public DesktopShellWindow(ShellViewModel shell)
    {
        // SettingsView finds the shell through the window's DataContext.
        DataContext = shell;
        Width = 1280;
        Height = 820;
        MinWidth = 720;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Bind(TitleProperty, new Binding(nameof(ShellViewModel.AppTitle)));
        Content = _host = new DesktopBrowserHost(shell);
        if (ServiceLocator.Resolve<IAppSettingsStore>() is { } settings)
            WindowStatePersistence.Attach(this, settings);
        Opened += OnOpened;
    }

    public void SetTitleBarLogo(Bitmap logo) => _host.SetTitleBarLogo(logo);

    public IOverlayHandle ShowOverlay(Control content) => _host.ShowOverlay(content);

    private async void OnOpened(object? sender, EventArgs e)
    {
        if (ServiceLocator.Resolve<IServiceProvider>() is { } services)
        {
            services.OpenPendingLaunchFile();
            services.StartV2AppUseGroupQueue();
        }
        await MandatoryUpdateGate.RunAsync(this);
        if (ServiceLocator.Resolve<IShortcutOnboardingCoordinator>() is { } shortcuts)
        {
            try { await shortcuts.MaybeShowAsync(this); }
            catch { /* the shortcut offer never blocks the window */ }
        }
    }
}
