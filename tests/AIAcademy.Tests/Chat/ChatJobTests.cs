/*
 * Drives installs of the chat feature against one local server started per test. The tests check
 * that a room is shared, that messages and unread counts travel between installs, and that a voice
 * call is set up, captioned and ended through a room connection. The last test checks that the
 * chat page opens its room and drops to Reconnecting when the server stops. Each test starts its
 * own server and disposes it at the end through await using, so no server state crosses tests.
 * Every event wait is built with ChatHost.NextAsync before the action that raises the event, so
 * the handler is attached before the event can fire.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using GalteVex.V2.Chat.Services;
using GalteVex.V2.Chat.ViewModels;
using GalteVex.V2.Chat.Voice.Services;
using GalteVex.V2.Chat.Voice.ViewModels;
using GalteVex.V2.Chat.Voice.Views;
using GalteVex.V2.Core.Telemetry;
using Microsoft.Extensions.DependencyInjection;
using StandIn.Servers;

namespace AIAcademy.Tests.Chat;

public class ChatJobTests
{
    [Fact]
    public async Task Two_installs_send_and_receive_a_message_in_one_room()
    {
        var (server, standIns) = await StandInServers.StartAsync();
        // The discard holds the server only so that await using disposes it when the test ends.
        await using var _ = server;
        var a = await ChatHost.InstallAsync(standIns);
        var b = await ChatHost.InstallAsync(standIns);
        var chatA = a.GetRequiredService<IChatService>();
        var chatB = b.GetRequiredService<IChatService>();

        var room = await chatA.GetOrCreateActiveSessionAsync();
        // A second call must return the same room id, so the active session is reused rather than
        // created again.
        Assert.Equal(room.Id, (await chatA.GetOrCreateActiveSessionAsync()).Id);
        Assert.Empty((await chatB.GetSessionAsync(room.Id)).Messages);
        await using var streamB = chatB.Connect(room.Id);
        // Waits for B's first RoomUpdated before A connects and sends, so B's stream has joined
        // the room before the message goes out.
        await ChatHost.NextAsync<EventArgs>(f => streamB.RoomUpdated += (_, e) => f(e));
        await using var streamA = chatA.Connect(room.Id);
        // The receive task is created before SendAsync so B's Message handler is in place when the
        // message arrives.
        var received = ChatHost.NextAsync<ChatMessage>(f => streamB.Message += (_, m) => f(m));

        await streamA.SendAsync("Hello from A");

        var message = await received;
        Assert.Equal(("Hello from A", "chat"), (message.Body, message.MessageType));
        // The author is expected to be the sending install's CombinedId, not the receiver's.
        Assert.Equal(a.GetRequiredService<IInstallIdProvider>().CombinedId, message.Author);
        // UnreadCount is checked only after RefreshAsync and is expected to count A's single
        // message.
        await chatB.RefreshAsync();
        Assert.Equal(1, chatB.UnreadCount);
        Assert.Equal(room.Id, (await chatB.ListSessionsAsync()).Single().Id);
    }

    [AvaloniaFact]
    public async Task A_call_is_set_up_captioned_and_ended_through_the_room_signalling()
    {
        var (server, standIns) = await StandInServers.StartAsync();
        await using var _ = server;
        var a = await ChatHost.InstallAsync(standIns);
        var b = await ChatHost.InstallAsync(standIns);
        var room = await a.GetRequiredService<IChatService>().GetOrCreateActiveSessionAsync();
        var transcription = new PushedTranscription();
        // A's call service is built with the PushedTranscription so the test can push caption text
        // itself, while B uses the registered IVoiceCallService.
        var voiceA = ChatHost.CallServiceWith(a, transcription);
        var voiceB = b.GetRequiredService<IVoiceCallService>();
        await using var listenB = b.GetRequiredService<IChatService>().Connect(room.Id);
        await ChatHost.NextAsync<EventArgs>(f => listenB.RoomUpdated += (_, e) => f(e));
        // B's voice service listens on the room stream, which carries the call signalling; Listen
        // is called only after RoomUpdated, once the stream has joined.
        voiceB.Listen(listenB);
        var incoming = ChatHost.NextAsync<IncomingCallEvent>(f => voiceB.IncomingCall += (_, e) => f(e));
        // These waits complete only on InCall and ignore any states passed through before it.
        var bInCall = ChatHost.NextAsync<VoiceCallState>(f => voiceB.CallStateChanged += (_, s) => { if (s == VoiceCallState.InCall) f(s); });
        var aInCall = ChatHost.NextAsync<VoiceCallState>(f => voiceA.CallStateChanged += (_, s) => { if (s == VoiceCallState.InCall) f(s); });
        var callA = a.GetRequiredService<IChatService>().Connect(room.Id);
        await ChatHost.NextAsync<EventArgs>(f => callA.RoomUpdated += (_, e) => f(e));
        var conversationB = new ChatConversationViewModel();
        await b.GetRequiredService<IChatConversationConfigurator>().ConfigureAsync(conversationB);
        // B's conversation is configured and opened before the call begins, so accepting the call
        // can put the call overlay into it.
        await conversationB.OpenAsync(b.GetRequiredService<IChatService>(), room);

        await voiceA.BeginCallAsync(room.Id, callA);
        var call = await incoming;
        // When A calls, B is expected to report the room id and the caller role "user", and to
        // stay in IncomingRinging until it accepts.
        Assert.Equal((room.Id, "user", VoiceCallState.IncomingRinging), (call.SessionId, call.CallerRole, voiceB.State));
        await voiceB.AcceptIncomingAsync();
        var screenB = Assert.IsType<VoiceCallOverlay>(conversationB.OverlayContent);
        Assert.NotEqual(VoiceCallState.Idle, ((VoiceCallViewModel)screenB.DataContext!).State);
        // Both sides must reach InCall before any caption is pushed.
        await Task.WhenAll(aInCall, bInCall);

        var caption = ChatHost.NextAsync<TranscriptChunk>(f => voiceB.LiveTranscriptChunk += (_, c) => f(c));
        transcription.Push("Can you hear me?", 1500);
        // A chunk pushed into A's transcription reaches B marked "remote"; awaiting the finished
        // caption task twice returns the same chunk both times.
        Assert.Equal(("remote", "Can you hear me?"), ((await caption).From, (await caption).Text));
        var bEnded = ChatHost.NextAsync<CallEndedInfo>(f => voiceB.CallEnded += (_, e) => f(e));
        var aEnded = ChatHost.NextAsync<CallEndedInfo>(f => voiceA.CallEnded += (_, e) => f(e));
        // A hangs up; A's end reason is "normal" with the original call id, while B sees
        // "remote-hangup".
        await voiceA.EndCurrentAsync();

        var ended = await aEnded;
        Assert.Equal(("normal", call.CallId), (ended.Reason, ended.CallId));
        Assert.Equal("remote-hangup", (await bEnded).Reason);
        Assert.Equal(VoiceCallState.Idle, voiceA.State);
        // The overlay is removed asynchronously, so the check polls with EventuallyAsync.
        Assert.True(await AppComposition.EventuallyAsync(() => conversationB.OverlayContent is null));
        var history = await b.GetRequiredService<IChatService>().GetSessionAsync(room.Id);
        // Ending the call appends exactly one message of type "call" to the room history, with the
        // id given in AppendedMessageId and the caption text in its body.
        var record = history.Messages.Single(m => m.MessageType == "call");
        Assert.Equal(ended.AppendedMessageId, record.Id);
        Assert.Contains("Can you hear me?", record.Body);
    }

    [AvaloniaFact]
    public async Task The_chat_page_opens_the_active_room_with_calls_and_the_incoming_call_prompt()
    {
        var (server, standIns) = await StandInServers.StartAsync();
        await using var _ = server;
        var sp = await ChatHost.InstallAsync(standIns);
        // AfterGateAsync returns the composed shell, and the page's view model is read from the
        // DataContext of the active page's view.
        var shell = await AppComposition.AfterGateAsync(sp);
        shell.NavigateTo("chat");
        var view = (Control)shell.ActivePage!.Content!;
        var vm = (ChatPageViewModel)view.DataContext!;

        // The view is shown in a window before the test waits for the selected conversation to
        // reach Connected.
        new Window { Content = view }.Show();
        Assert.True(await AppComposition.EventuallyAsync(() => vm.SelectedConversation?.ConnectionState == ChatConnectionState.Connected));

        var conversation = vm.SelectedConversation!;
        // Once connected, the page overlay is expected to be the incoming call prompt.
        Assert.IsType<IncomingCallNotification>(vm.Overlay);
        Assert.True(conversation.CanStartCall && conversation.CanAddAttachment);
        Assert.Single(vm.Room.Rooms);
        conversation.DraftBody = "Hi there";
        // Sending must add the draft to the conversation's messages and then clear the draft.
        await conversation.SendCommand.ExecuteAsync(null);
        Assert.True(await AppComposition.EventuallyAsync(() => conversation.Messages.Any(m => m.Body == "Hi there")));
        Assert.Equal(string.Empty, conversation.DraftBody);

        // Stopping the server while connected must move the conversation to Reconnecting.
        await server.StopAsync();
        Assert.True(await AppComposition.EventuallyAsync(() => conversation.ConnectionState == ChatConnectionState.Reconnecting));
    }
}
