/*
 * Connects a chat conversation view model to voice calls and file attachments by filling in its
 * delegate hooks and subscribing to its events and to the voice service's events. ConfigureAsync
 * listens on the room's connection and listens again whenever that connection is replaced.
 * Starting a call opens its own connection, shows the call overlay and awaits the call start. When
 * a call ends, the overlay is removed and that call connection is disposed. File picking and
 * drag-drop both end in one upload helper, which logs failures instead of throwing.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using GalteVex.V2.Chat.Services;
using GalteVex.V2.Chat.ViewModels;
using GalteVex.V2.Chat.Voice.ViewModels;
using GalteVex.V2.Chat.Voice.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Chat.Voice.Services;

/// <summary>
/// Wires the chat conversation VM's <c>StartCallAsync</c> + <c>PickAttachmentAsync</c> hooks
/// with real implementations that consume <see cref="IVoiceCallService"/> + <see cref="IChatAttachmentService"/>.
/// </summary>
internal sealed class VoiceConversationConfigurator : IChatConversationConfigurator
{
    private readonly IVoiceCallService _voice;
    private readonly IChatAttachmentService _attachments;
    private readonly GalteVex.V2.Chat.Services.IChatService _chat;
    private readonly IServiceProvider _services;
    private readonly ILogger<VoiceConversationConfigurator> _log;

    public VoiceConversationConfigurator(
        IVoiceCallService voice,
        IChatAttachmentService attachments,
        GalteVex.V2.Chat.Services.IChatService chat,
        IServiceProvider services,
        ILogger<VoiceConversationConfigurator> log)
    {
        _voice = voice;
        _attachments = attachments;
        _chat = chat;
        _services = services;
        _log = log;
    }

    public Task ConfigureAsync(ChatConversationViewModel vm)
    {
        // Captured by StartCallAsync, its catch block and OnCallEnded, so all three share one
        // value per view model. It holds only the connection opened for an outgoing call; for an
        // accepted incoming call it stays null, so OnCallEnded disposes nothing.
        IChatRoomConnection? activeConnection = null;

        // The room's own connection hears invitations, so an incoming call reaches IncomingCall.
        if (vm.Connection is not null) _voice.Listen(vm.Connection);
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(vm.Connection) && vm.Connection is not null) _voice.Listen(vm.Connection);
        };

        // Hook StartCallAsync: show the call overlay, then begin the call.
        vm.StartCallAsync = async () =>
        {
            if (vm.Session is null)
                return;

            // The call uses a connection from _chat rather than vm.Connection, so disposing it
            // later leaves the room connection that was passed to Listen untouched.
            activeConnection = _chat.Connect(vm.Session.Id);
            try
            {
                var overlay = new VoiceCallOverlay
                {
                    DataContext = _services.GetRequiredService<VoiceCallViewModel>(),
                };
                vm.OverlayContent = overlay;

                // OnCallEnded removes itself on its first run, so each started call clears the
                // overlay once.
                _voice.CallEnded += OnCallEnded;

                await _voice.BeginCallAsync(vm.Session.Id, activeConnection);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "BeginCallAsync failed");
                vm.OverlayContent = null;
                // The call did not start, so the connection is disposed and dropped.
                try { await activeConnection.DisposeAsync(); } catch { /* best-effort */ }
                activeConnection = null;
            }
        };

        // An accepted incoming call to this room gets the same call screen, which OnCallEnded clears.
        _voice.CallStateChanged += (_, state) =>
        {
            // Only a call this side did not initiate, reaching Connecting in this room's session,
            // gets an overlay here; outgoing calls already got theirs in StartCallAsync.
            if (state != VoiceCallState.Connecting || _voice.CurrentCall is not { IsInitiator: false } call || call.SessionId != vm.Session?.Id) return;
            vm.OverlayContent = new VoiceCallOverlay { DataContext = _services.GetRequiredService<VoiceCallViewModel>() };
            _voice.CallEnded += OnCallEnded;
        };

        // A named local function can unsubscribe itself, because delegates built from the same
        // method and closure compare equal for -=.
        void OnCallEnded(object? s, CallEndedInfo info)
        {
            _voice.CallEnded -= OnCallEnded;
            vm.OverlayContent = null;
            if (activeConnection is not null)
            {
                // Fire-and-forget: the connection is the only thing left to clean up here.
                _ = activeConnection.DisposeAsync();
                activeConnection = null;
            }
        }

        vm.PickAttachmentAsync = async () =>
        {
            if (vm.Session is null) return;

            // With no desktop main window the TopLevel is null, so picking does nothing and shows
            // no dialog.
            var topLevel = TopLevel.GetTopLevel(GetAttachedHost());
            if (topLevel is null) return;

            var storage = topLevel.StorageProvider;
            var picked = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                AllowMultiple = false,
                Title = "Attach a file",
            });

            // Cancelling the dialog yields an empty list.
            if (picked.Count == 0) return;

            await UploadStorageFileAsync(vm.Session.Id, picked[0]);
        };

        vm.UploadDroppedFileAsync = async file =>
        {
            // Dropped items that are not files are ignored.
            if (vm.Session is null || file is not IStorageFile sf) return;
            await UploadStorageFileAsync(vm.Session.Id, sf);
        };

        return Task.CompletedTask;
    }

    private async Task UploadStorageFileAsync(string sessionId, IStorageFile sf)
    {
        try
        {
            await using var stream = await sf.OpenReadAsync();
            var props = await sf.GetBasicPropertiesAsync();
            var contentType = TryGetContentType(sf.Name);
            // A file whose size is unknown is reported as size 0.
            await _attachments.UploadAsync(sessionId, stream, sf.Name, contentType, (long)props.Size.GetValueOrDefault());
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Chat attachment upload failed");
        }
    }

    /// <summary>Best-effort MIME lookup from the filename extension. Not exhaustive.</summary>
    private static string? TryGetContentType(string filename)
    {
        // GetExtension returns the final suffix with its dot, e.g. "Photo.JPG" gives ".jpg" and
        // then "image/jpeg". A name without an extension gives "", which falls to
        // application/octet-stream, so every input gets a non-null type.
        var ext = Path.GetExtension(filename).ToLowerInvariant();
        return ext switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".pdf" => "application/pdf",
            ".txt" => "text/plain",
            ".md" => "text/markdown",
            ".json" => "application/json",
            ".zip" => "application/zip",
            ".mp3" => "audio/mpeg",
            ".m4a" => "audio/mp4",
            ".ogg" or ".opus" => "audio/ogg",
            ".wav" => "audio/wav",
            ".mp4" => "video/mp4",
            ".webm" => "video/webm",
            _ => "application/octet-stream",
        };
    }

    /// <summary>
    /// Find the app's main window for the file picker dialog by walking the application lifetime,
    /// since the configurator itself isn't a visual.
    /// </summary>
    private static Avalonia.Visual? GetAttachedHost()
    {
        // This is null under a non-desktop lifetime or before MainWindow is assigned.
        return (Avalonia.Application.Current?.ApplicationLifetime
                as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)
            ?.MainWindow;
    }
}
