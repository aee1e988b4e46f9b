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
    IEnumerable<IChatConversationConfigurator> configurators,
    IChatPageOverlayProvider? overlayProvider = null,
    ILocalizationService? localization = null,
    Core.Ui.IStatusBarPresence? statusBar = null) : ViewModelBase(localization, statusBar)
{
    private bool _initialized;
    private ChatConversationViewModel? _selectedConversation;
    private object? _overlay;

    /// <summary>The conversation rooms list behind this page.</summary>
    public ChatRoomListViewModel Room => room;

    /// <summary>The message pane this page fronts.</summary>
    public ChatConversationViewModel Conversation => conversation;

    /// <summary>The message pane once a room is open; null until then.</summary>
    public ChatConversationViewModel? SelectedConversation
    {
        get => _selectedConversation;
        private set => SetProperty(ref _selectedConversation, value);
    }

    /// <summary>A view laid over the whole page (the incoming-call prompt), when voice is registered.</summary>
    public object? Overlay
    {
        get => _overlay;
        private set => SetProperty(ref _overlay, value);
    }

    /// <summary>
    /// Runs each time the page is shown. The first time it sets up the conversation's extensions and
    /// the page overlay, then opens this install's active room; later it relists the rooms.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (_initialized)
        {
            await room.LoadAsync();
            return;
        }
        _initialized = true;
        Overlay = overlayProvider?.CreatePageOverlay();
        foreach (var configurator in configurators) await configurator.ConfigureAsync(conversation);
        room.RoomSelected += async (_, session) => await OpenAsync(session);
        try
        {
            var active = await service.GetOrCreateActiveSessionAsync();
            await room.LoadAsync();
            room.SelectedRoom = room.Rooms.FirstOrDefault(r => r.Id == active.Id) ?? active;
        }
        catch (Exception ex)
        {
            room.Error = ex.Message;
        }
    }

    private async Task OpenAsync(ChatSessionSummary session)
    {
        if (conversation.Session?.Id == session.Id) return;
        try
        {
            await conversation.OpenAsync(service, session);
            SelectedConversation = conversation;
        }
        catch (Exception ex)
        {
            conversation.SetError(ex.Message);
        }
    }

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
