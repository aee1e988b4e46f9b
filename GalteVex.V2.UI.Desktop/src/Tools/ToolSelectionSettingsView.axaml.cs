using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalteVex.V2.UI.Controls;

namespace GalteVex.V2.UI.Desktop.Tools;

/// <summary>
/// Code-behind for <see cref="ToolSelectionSettingsView"/>. Resolves
/// <c>IToolSelectionSettings</c> from the ServiceLocator and wraps it in a
/// <see cref="ToolSelectionSettingsViewModel"/>, which the XAML then
/// declaratively binds to.
/// </summary>
public partial class ToolSelectionSettingsView : UserControl
{
    public ToolSelectionSettingsView()
    {
        InitializeComponent();

        // Checked after the markup loads so a context set there is kept; assigning one here
        // overrides any context inherited from the parent.
        if (DataContext is null)
        {
            var svc = ServiceLocator.Resolve<GalteVex.V2.Core.Tools.IToolSelectionSettings>();
            // Without the service, DataContext stays unset locally and these bindings have nothing
            // to read.
            if (svc != null)
                DataContext = new ToolSelectionSettingsViewModel(svc);
        }
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
