using Avalonia.Controls;

namespace GalteVex.V2.UI.Desktop.Views.Settings
{
    public partial class LanguageCard : UserControl
    {
        public LanguageCard()
        {
            InitializeComponent();
        }
    }
}
