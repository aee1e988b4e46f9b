/*
 * Lists the invite states a chat session summary can carry, starting with None.
 */
namespace GalteVex.V2.Chat.Models;

public enum ChatInviteState
{
    None,
    Pending,
    Accepted,
    Declined,
}
