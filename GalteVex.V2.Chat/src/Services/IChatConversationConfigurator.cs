using GalteVex.V2.Chat.ViewModels;

namespace GalteVex.V2.Chat.Services;

/// <summary>
/// Extends the chat conversation (calls, attachments) by setting its hooks; the chat page runs every
/// registered configurator once on its conversation.
/// </summary>
public interface IChatConversationConfigurator
{
    Task ConfigureAsync(ChatConversationViewModel vm);
}
