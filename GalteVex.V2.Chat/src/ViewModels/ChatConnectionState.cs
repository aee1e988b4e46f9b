/*
 * Tracks whether a chat room's live connection is starting, up, or being replaced.
 */
namespace GalteVex.V2.Chat.ViewModels;

public enum ChatConnectionState
{
    Connecting,
    Connected,
    Reconnecting,
}
