using GalteVex.V2.Chat.Models;
using GalteVex.V2.Chat.Services;
using GalteVex.V2.Localization;
using CommunityToolkit.Mvvm.Input;

namespace GalteVex.V2.Chat.ViewModels;

/// <summary>
/// Memory view model for the message pane of one chat room:
/// the email conversation with the account's AI Rapid operator — it
/// fronts the visible chat page (the shell's Content).
/// </summary>
public sealed partial class ChatConversationViewModel : ChatRoomModelBase
{
    public ChatConversationViewModel()
    {
    }

    /// <summary>Comma-separated whole-word tokens that select the chat skin over the control's default structured skin — the chat UI head's hint ("chat").</summary>
    public static string? KindHint => "chat";

    /// <summary>
    /// Loads the room's message history and header fields.
    /// </summary>
    protected override async Task LoadAsync(string sessionId, CancellationToken ct)
    {
        // Fetched before any state changes, so a failed load leaves the previous title and
        // messages in place.
        var detail = await Service.GetSessionAsync(sessionId, ct);
        Title = detail.Session.Subject;
        CreatedUtc = detail.Session.LastActivityUtc;
        MessageCount = detail.Session.MessageCount;
        LastActivityUtc = detail.Session.LastActivityUtc;
        IsGroup = detail.Session.Kind == ChatSessionKind.Group;
        Participants = string.Join(", ", detail.Session.Participants);
        // Cleared first, so a repeat load replaces the list rather than appending to it.
        Messages.Clear();
        foreach (var message in detail.Messages) Messages.Add(message);
        SetStatusKey("Chat.Ready");
    }

    protected override void OnRoomUpdated()
    {
        // Only signals the change; history is not reloaded here.
        TitleChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Sends the attached file (body) with the optional caption.</summary>
    [RelayCommand]
    private async Task SendAttachmentAsync()
    {
        var connection = Connection;
        var attachment = PendingAttachment;
        // IsSending blocks a second send while one is in flight.
        if (connection is null || attachment is null || IsSending) return;
        IsSending = true;
        SetError(null);
        // The wire body is the file; a caption follows it as its own text
        // message. On failure the attachment and caption are restored.
        var caption = DraftBody.Trim();
        // Cleared before the await, so a second press during the send finds nothing to send.
        PendingAttachment = null;
        IsAttachedAudio = false;
        DraftBody = string.Empty;
        try
        {
            await connection.SendFileAsync(attachment.FileName, attachment.Data, attachment.MimeType);
            // The caption goes out only after the file send succeeds.
            if (caption.Length > 0)
                await connection.SendAsync(caption);
            // Not awaited; a typing failure never reaches the catch below.
            _ = SetTypingAsync(false);
        }
        catch (Exception ex)
        {
            SetError(ex.Message);
            PendingAttachment = attachment;
            DraftBody = caption;
        }
        finally
        {
            IsSending = false;
        }
    }
}
