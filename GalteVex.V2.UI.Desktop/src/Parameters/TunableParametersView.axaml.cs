using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace GalteVex.V2.UI.Desktop.Parameters;

/// <summary>Lists a scope's tunable parameters (number, choice, toggle) with a reset-all button; bound to a TunableParametersViewModel.</summary>
public partial class TunableParametersView : UserControl
{
    public TunableParametersView() => InitializeComponent();

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
