using Avalonia.Controls;
using GalteVex.V2.Core.Hardware;
using GalteVex.V2.UI.Controls;

namespace GalteVex.V2.UI.Desktop.Gpu;

/// <summary>
/// Settings surface for GPU Power &amp; Thermal Safety.
/// DataContext is <see cref="GpuSafetySettingsViewModel"/>, built from the
/// <see cref="IGpuRuntimePolicy"/> resolved from the global service locator.
/// </summary>
public partial class GpuSafetySettingsView : UserControl
{
    public GpuSafetySettingsView()
    {
        InitializeComponent();
        // Keeps any DataContext already set during InitializeComponent and only builds one when
        // none exists.
        if (DataContext is null)
        {
            var policy = ServiceLocator.Resolve<IGpuRuntimePolicy>();
            // With no registered policy, the view is left without a DataContext.
            if (policy is not null)
            {
                DataContext = new GpuSafetySettingsViewModel(policy);
            }
        }
    }
}
