/*
 * Code-behind for the chat room list control; it only loads its markup.
 */
using Avalonia.Controls;

namespace GalteVex.V2.Chat.Views;

public partial class ChatRoomListView : UserControl
{
    public ChatRoomListView()
    {
        InitializeComponent();
    }
}
