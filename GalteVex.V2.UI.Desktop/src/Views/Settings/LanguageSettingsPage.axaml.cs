/*
 * Avalonia user control whose constructor only loads its markup-defined layout, adding no
 * behaviour.
 */
using Avalonia.Controls;

namespace GalteVex.V2.UI.Desktop.Views.Settings
{
    public partial class LanguageSettingsPage : UserControl
    {
        public LanguageSettingsPage()
        {
            InitializeComponent();
        }
    }
}
