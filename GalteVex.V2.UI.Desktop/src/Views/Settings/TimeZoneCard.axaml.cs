using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace GalteVex.V2.UI.Desktop.Views.Settings;

/// <summary>"Time zone" row card of the localization settings. A pure view: the
/// time-zone list, the selection and the hint texts come from the data context.</summary>
public partial class TimeZoneCard : UserControl
{
    /// <summary>
    /// Loads the XAML, whose compiled bindings expect a TimeZonePickerViewModel data context.
    /// </summary>
    public TimeZoneCard() => InitializeComponent();
}
