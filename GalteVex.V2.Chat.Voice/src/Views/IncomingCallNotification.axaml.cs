/*
 * Avalonia user control whose visual content is defined in paired markup.
 */
using Avalonia.Controls;

namespace GalteVex.V2.Chat.Voice.Views;

public partial class IncomingCallNotification : UserControl
{
    public IncomingCallNotification()
    {
        // Loads the paired markup; without this call the control shows nothing.
        InitializeComponent();
    }
}
