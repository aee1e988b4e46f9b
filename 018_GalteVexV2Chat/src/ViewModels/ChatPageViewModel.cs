using GalteVex.V2.Chat.Models;
using GalteVex.V2.Chat.Services;
using GalteVex.V2.Core.Ui;
using GalteVex.V2.Localization;

namespace GalteVex.V2.Chat.ViewModels;

/// <summary>
/// Memory view model for the chat head: the email conversation rooms with the
/// account's AI Rapid operator, as one composed unit. It front the
/// chat UI head's page (listed first in its UI heads); the visible
/// conversation is the shell's Content — wire the two with
/// ShellNavigation.SetContent in AppBuilder, as the chat UI head does.
/// </summary>
public sealed class ChatPageViewModel(
    IChatService service,
    ChatRoomListViewModel room,
    ChatConversationViewModel conversation,
    ILocalizationService? localization = null,
    Core.Ui.IStatusBarPresence? statusBar = null) : ViewModelBase(localization, statusBar)
{
    /// <summary>The conversation rooms list behind this page.</summary>
    public ChatRoomListViewModel Room => room;

    /// <summary>The message pane this page fronts.</summary>
    public ChatConversationViewModel Conversation => conversation;

    /// <summary>
    /// The page has no input, so it is always valid.
    /// </summary>
    public override bool IsValid => true;

    /// <summary>The chat work was already done (the room list's launch load) when the page mounts, so the user comes straight into the room UI.</summary>
    public override bool MountsReady => true;

    /// <summary>
    /// Nothing to reset; the room list and conversation keep their state. Entering the page calls
    /// RefreshAsync, which relists rooms, updates the badge and raises Changed.
    /// </summary>
    public override Task ResetAsync() => Task.CompletedTask;

    /// <summary>Refreshes the conversation rooms and the unread badge when the page is entered.</summary>
    public override async Task OnEnterAsync(NavigationContext ctx)
        => await service.RefreshAsync();
}
