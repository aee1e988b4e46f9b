using Avalonia.Controls;

namespace GalteVex.V2.Chat.Voice.Views;

public partial class VoiceCallOverlay : UserControl
{
    public VoiceCallOverlay()
    {
        // Loads the control's markup; it must run before any named child is used.
        InitializeComponent();
    }
}
