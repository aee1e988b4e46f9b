using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalteVex.V2.BackgroundWork;
using GalteVex.V2.Core.Settings;
using GalteVex.V2.UI.Controls;

namespace GalteVex.V2.UI.Desktop.Controls;

/// <summary>
/// Settings panel showing the shared background-analysis policy (concurrency,
/// background-only, quiet hours, resource thresholds) plus recent analysis activity.
/// The policy is the single global budget every background AI consumer draws from.
/// </summary>
public partial class BackgroundWorkSettingsView : UserControl
{
    /// <summary>
    /// Parameterless so XAML can instantiate the panel; its dependencies are resolved here instead
    /// of injected.
    /// </summary>
    public BackgroundWorkSettingsView()
    {
        InitializeComponent();
        // Replaces any DataContext inherited from the parent. All three services must be
        // registered before this view is constructed.
        DataContext = new BackgroundWorkSettingsViewModel(
            ServiceLocator.Resolve<IAppSettingsStore>(),
            ServiceLocator.Resolve<IAnalysisActivityLog>(),
            ServiceLocator.Resolve<ISuiteWorkPolicyStore>());
    }
}
