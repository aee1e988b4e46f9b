/*
 * Tells direct sessions apart from group sessions in a session summary's Kind.
 */
namespace GalteVex.V2.Chat.Models;

public enum ChatSessionKind
{
    Direct,
    Group,
}
