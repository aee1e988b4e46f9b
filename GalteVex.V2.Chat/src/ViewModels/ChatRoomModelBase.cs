using System.Collections.ObjectModel;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteVex.V2.Chat.Models;
using GalteVex.V2.Chat.Services;

namespace GalteVex.V2.Chat.ViewModels;

/// <summary>
/// One open chat room: header, history, composer and live connection. <see cref="OpenAsync"/> connects
/// the room and lets the derived view model load it; frames from the connection are applied on the UI
/// thread. A dropped connection is replaced after a short wait. Configurators set the call and
/// attachment hooks, which enable their buttons.
/// </summary>
public abstract partial class ChatRoomModelBase : ObservableObject
{
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(3);
    private object? _overlayContent;
    private bool _typingSent;

    public IChatService Service { get; private set; } = null!;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStartCall), nameof(CanAddAttachment))]
    private ChatSessionSummary? _session;

    [ObservableProperty] private IChatRoomConnection? _connection;
    [ObservableProperty] private string _title = string.Empty;
    [ObservableProperty] private DateTimeOffset _createdUtc;
    [ObservableProperty] private int _messageCount;
    [ObservableProperty] private DateTimeOffset _lastActivityUtc;
    [ObservableProperty] private bool _isGroup;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Subtitle))]
    private string _participants = string.Empty;

    [ObservableProperty] private string _draftBody = string.Empty;
    [ObservableProperty] private ChatPendingAttachment? _pendingAttachment;
    [ObservableProperty] private bool _isAttachedAudio;
    [ObservableProperty] private bool _isSending;
    [ObservableProperty] private bool _isOperatorTyping;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStartCall), nameof(CanAddAttachment))]
    private bool _isResolved;

    [ObservableProperty] private ChatConnectionState _connectionState;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _statusKey;

    /// <summary>Starts a call in this room; set by a configurator.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStartCall))]
    private Func<Task>? _startCallAsync;

    /// <summary>Picks and sends a file; set by a configurator.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAddAttachment))]
    private Func<Task>? _pickAttachmentAsync;

    /// <summary>Takes a dropped file instead of the composer; set by a configurator.</summary>
    [ObservableProperty] private Func<IStorageItem, Task>? _uploadDroppedFileAsync;

    /// <summary>Raised when the room's header changed on the server.</summary>
    public EventHandler? TitleChanged { get; set; }

    public ObservableCollection<ChatMessage> Messages { get; } = [];

    public string Subtitle => Participants;

    public bool CanStartCall => StartCallAsync is not null && Session is not null && !IsResolved;

    public bool CanAddAttachment => PickAttachmentAsync is not null && Session is not null && !IsResolved;

    /// <summary>A view laid over the conversation (the call screen); may be set from any thread.</summary>
    public object? OverlayContent
    {
        get => _overlayContent;
        set
        {
            if (Dispatcher.UIThread.CheckAccess()) SetProperty(ref _overlayContent, value);
            else Dispatcher.UIThread.Post(() => SetProperty(ref _overlayContent, value, nameof(OverlayContent)));
        }
    }

    /// <summary>Loads the room's history and header.</summary>
    protected abstract Task LoadAsync(string sessionId, CancellationToken ct);

    /// <summary>The server sent a new state of the room.</summary>
    protected virtual void OnRoomUpdated()
    {
    }

    /// <summary>Connects to <paramref name="session"/> (leaving the room open before) and loads it.</summary>
    public async Task OpenAsync(IChatService service, ChatSessionSummary session, CancellationToken ct = default)
    {
        Service = service;
        if (Connection is { } previous)
        {
            Connection = null;
            await previous.DisposeAsync();
        }
        Session = session;
        IsResolved = session.ResolvedUtc is not null;
        SetError(null);
        Connect(session.Id);
        await LoadAsync(session.Id, ct);
    }

    public void SetError(string? message) => Error = message;

    public void SetStatusKey(string key) => StatusKey = key;

    /// <summary>Tells the room whether this side is typing; only changes are sent, and a failure is dropped.</summary>
    public async Task SetTypingAsync(bool isTyping)
    {
        if (Connection is not { } connection || _typingSent == isTyping) return;
        _typingSent = isTyping;
        try { await connection.SetTypingAsync(isTyping); }
        catch (Exception) { }
    }

    public Task OnComposerTextChangedAsync() => SetTypingAsync(DraftBody.Length > 0);

    /// <summary>A dropped file goes to the upload hook when set, otherwise into the composer.</summary>
    public async Task OnFileDroppedAsync(IStorageItem item)
    {
        if (UploadDroppedFileAsync is { } upload)
        {
            await upload(item);
            return;
        }
        if (item is not IStorageFile file) return;
        await using var stream = await file.OpenReadAsync();
        using var data = new MemoryStream();
        await stream.CopyToAsync(data);
        var mime = Path.GetExtension(file.Name).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".wav" => "audio/wav",
            ".mp3" => "audio/mpeg",
            ".m4a" => "audio/mp4",
            ".ogg" => "audio/ogg",
            _ => null,
        };
        PendingAttachment = new ChatPendingAttachment(file.Name, data.ToArray(), mime);
        IsAttachedAudio = mime?.StartsWith("audio/", StringComparison.Ordinal) == true;
    }

    [RelayCommand]
    private async Task SendAsync()
    {
        var connection = Connection;
        var body = DraftBody.Trim();
        if (connection is null || body.Length == 0 || IsSending) return;
        IsSending = true;
        SetError(null);
        DraftBody = string.Empty;
        try
        {
            await connection.SendAsync(body);
            _ = SetTypingAsync(false);
        }
        catch (Exception ex)
        {
            SetError(ex.Message);
            DraftBody = body;
        }
        finally
        {
            IsSending = false;
        }
    }

    [RelayCommand]
    private Task StartCall() => StartCallAsync?.Invoke() ?? Task.CompletedTask;

    [RelayCommand]
    private Task AddAttachment() => PickAttachmentAsync?.Invoke() ?? Task.CompletedTask;

    private void Connect(string sessionId)
    {
        var connection = Service.Connect(sessionId);
        connection.Message += (_, message) => Dispatcher.UIThread.Post(() =>
        {
            // The history load may already hold it.
            if (Messages.Any(m => m.Id == message.Id)) return;
            Messages.Add(message);
            MessageCount = Messages.Count;
            LastActivityUtc = message.CreatedUtc;
        });
        connection.Typing += (_, typing) => Dispatcher.UIThread.Post(() => IsOperatorTyping = typing.IsTyping);
        connection.RoomUpdated += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            ConnectionState = ChatConnectionState.Connected;
            OnRoomUpdated();
        });
        connection.Closed += (_, _) => Dispatcher.UIThread.Post(() => ReconnectAsync(connection));
        _typingSent = false;
        ConnectionState = ChatConnectionState.Connecting;
        Connection = connection;
    }

    private async Task ReconnectAsync(IChatRoomConnection dropped)
    {
        if (!ReferenceEquals(Connection, dropped)) return;
        ConnectionState = ChatConnectionState.Reconnecting;
        await Task.Delay(ReconnectDelay);
        if (!ReferenceEquals(Connection, dropped) || Session is not { } session) return;
        await dropped.DisposeAsync();
        Connect(session.Id);
        try { await LoadAsync(session.Id, CancellationToken.None); }
        catch (Exception ex) { SetError(ex.Message); }
    }
}
