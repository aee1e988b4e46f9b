/*
 * Tests chat and voice rules on installs built by ChatHost against the local chat server and
 * worker. It covers what is refused before registration bootstrap, attachment upload and download,
 * and how inline images and other files are stored. It also checks the status a chat error
 * carries, how a declined call and a call whose captions fail both end, and that the transcription
 * model is downloaded once into shared storage. The call tests put two installs, a and b, in one
 * room and wait on events through ChatHost.NextAsync, which fails after ten seconds.
 */
using System.Net;
using Avalonia.Headless.XUnit;
using GalteVex.V2.Chat.Services;
using GalteVex.V2.Chat.ViewModels;
using GalteVex.V2.Chat.Voice.Services;
using GalteVex.V2.Chat.Voice.Views;
using GalteVex.V2.Core.Storage;
using Microsoft.Extensions.DependencyInjection;
using StandIn.Servers;

namespace AIAcademy.Tests.Chat;

public class ChatRuleTests
{
    [Fact]
    public async Task Before_bootstrap_attachments_and_calls_are_refused_and_the_call_returns_to_idle()
    {
        var (server, standIns) = await StandInServers.StartAsync();
        await using var _ = server;
        // With bootstrap false, BootstrapIfNeededAsync is skipped, so the install has no
        // registration yet.
        var sp = await ChatHost.InstallAsync(standIns, bootstrap: false);
        var room = await sp.GetRequiredService<IChatService>().GetOrCreateActiveSessionAsync();
        var voice = sp.GetRequiredService<IVoiceCallService>();

        // The upload is refused with a message that names bootstrap.
        var upload = await Assert.ThrowsAsync<InvalidOperationException>(() => sp.GetRequiredService<IChatAttachmentService>()
            .UploadAsync(room.Id, new MemoryStream([1, 2, 3]), "notes.txt", "text/plain", 3));
        Assert.Contains("bootstrap", upload.Message);
        await using var connection = sp.GetRequiredService<IChatService>().Connect(room.Id);
        // Beginning a call is refused as well, even on a live room connection.
        await Assert.ThrowsAsync<InvalidOperationException>(() => voice.BeginCallAsync(room.Id, connection));
        // After the refusal the service is back at Idle with no current call rather than left
        // mid-call.
        Assert.Equal((VoiceCallState.Idle, null), (voice.State, voice.CurrentCall));
    }

    [Fact]
    public async Task A_worker_attachment_becomes_a_room_message_and_downloads_whole()
    {
        var (server, standIns) = await StandInServers.StartAsync();
        await using var _ = server;
        var sp = await ChatHost.InstallAsync(standIns);
        var chat = sp.GetRequiredService<IChatService>();
        var room = await chat.GetOrCreateActiveSessionAsync();
        var attachments = sp.GetRequiredService<IChatAttachmentService>();
        byte[] bytes = [7, 8, 9, 10];

        // The upload both stores the file and creates a room message, and the returned ids link
        // the two.
        var uploaded = await attachments.UploadAsync(room.Id, new MemoryStream(bytes), "notes.bin", "application/octet-stream", bytes.Length);

        // Single: the upload adds exactly one message to the room.
        var message = (await chat.GetSessionAsync(room.Id)).Messages.Single();
        // The file message's id is the one the upload returned, and its body is the file name.
        Assert.Equal((uploaded.MessageId, "file", "notes.bin"), (message.Id, message.MessageType, message.Body));
        Assert.Equal(bytes, ((MemoryStream)await attachments.DownloadAsync(room.Id, uploaded.AttachmentId)).ToArray());
        // An unknown attachment id raises ChatAttachmentException carrying the operation and the
        // HTTP status, here download and 404.
        var missing = await Assert.ThrowsAsync<ChatAttachmentException>(() => attachments.DownloadAsync(room.Id, "nope"));
        Assert.Equal(("download", 404), (missing.Operation, missing.StatusCode));
    }

    [Fact]
    public async Task An_image_sent_inline_arrives_as_its_base64_and_other_files_by_name()
    {
        var (server, standIns) = await StandInServers.StartAsync();
        await using var _ = server;
        var sp = await ChatHost.InstallAsync(standIns);
        var chat = sp.GetRequiredService<IChatService>();
        var room = await chat.GetOrCreateActiveSessionAsync();
        await using var connection = chat.Connect(room.Id);

        // Sent with an image content type, so the message is expected as an image whose body is
        // the bytes in base64.
        await connection.SendFileAsync("dot.png", [137, 80, 78, 71], "image/png");
        // A non-image file is stored as a file message with its name as the body.
        await connection.SendFileAsync("notes.txt", [65], "text/plain");

        var messages = (await chat.GetSessionAsync(room.Id)).Messages;
        // Messages come back in send order.
        Assert.Equal(("image", Convert.ToBase64String([137, 80, 78, 71])), (messages[0].MessageType, messages[0].Body));
        Assert.Equal(("file", "notes.txt"), (messages[1].MessageType, messages[1].Body));
    }

    [Fact]
    public async Task A_refusal_carries_its_status_and_an_unreachable_server_none()
    {
        var (server, standIns) = await StandInServers.StartAsync();
        // The server is not bound to a using, because the test stops it itself below.
        var chat = (await ChatHost.InstallAsync(standIns)).GetRequiredService<IChatService>();

        // A request the server answers with an error carries that status, here 404 for an unknown
        // room.
        var refused = await Assert.ThrowsAsync<AIChatException>(() => chat.GetSessionAsync("no-such-room"));
        Assert.Equal(HttpStatusCode.NotFound, refused.StatusCode);
        // With the servers stopped there is no response at all, so the next failure has a null
        // StatusCode.
        await server.DisposeAsync();
        Assert.Null((await Assert.ThrowsAsync<AIChatException>(() => chat.ListSessionsAsync())).StatusCode);
    }

    /// <summary>
    /// AvaloniaFact runs the test on the headless UI thread, which the conversation view model and
    /// its call overlay control need.
    /// </summary>
    [AvaloniaFact]
    public async Task A_declined_call_returns_both_sides_to_idle_and_takes_down_the_callers_call_screen()
    {
        var (server, standIns) = await StandInServers.StartAsync();
        await using var _ = server;
        var a = await ChatHost.InstallAsync(standIns);
        var b = await ChatHost.InstallAsync(standIns);
        // Both installs use the room that a created.
        var room = await a.GetRequiredService<IChatService>().GetOrCreateActiveSessionAsync();
        var (voiceA, voiceB) = (a.GetRequiredService<IVoiceCallService>(), b.GetRequiredService<IVoiceCallService>());
        await using var listenB = b.GetRequiredService<IChatService>().Connect(room.Id);
        // Waits for b's first room update, so its connection is live before it starts listening
        // for calls.
        await ChatHost.NextAsync<EventArgs>(f => listenB.RoomUpdated += (_, e) => f(e));
        voiceB.Listen(listenB);
        // Subscriptions are made before the call starts, so no event can be missed.
        var incoming = ChatHost.NextAsync<IncomingCallEvent>(f => voiceB.IncomingCall += (_, e) => f(e));
        // Completes only when a's state returns to Idle, skipping the states before it.
        var aIdle = ChatHost.NextAsync<VoiceCallState>(f => voiceA.CallStateChanged += (_, s) => { if (s == VoiceCallState.Idle) f(s); });
        var conversationA = new ChatConversationViewModel();
        // Configured as the app would, so its start-call command places the call through a's call
        // service, which the Ringing check below relies on.
        await a.GetRequiredService<IChatConversationConfigurator>().ConfigureAsync(conversationA);
        await conversationA.OpenAsync(a.GetRequiredService<IChatService>(), room);

        await conversationA.StartCallCommand.ExecuteAsync(null);
        Assert.Equal(VoiceCallState.Ringing, voiceA.State);
        // While the call rings, the conversation shows the call overlay.
        Assert.IsType<VoiceCallOverlay>(conversationA.OverlayContent);
        await incoming;
        // b declines only once the incoming call has arrived.
        await voiceB.DeclineIncomingAsync();

        await aIdle;
        Assert.Null(voiceA.CurrentCall);
        // The overlay is taken down asynchronously, so it is polled rather than checked once.
        Assert.True(await AppComposition.EventuallyAsync(() => conversationA.OverlayContent is null));
        Assert.Equal(VoiceCallState.Idle, voiceB.State);
    }

    [Fact]
    public async Task A_call_whose_captions_fail_to_start_goes_on_and_ends()
    {
        var (server, standIns) = await StandInServers.StartAsync();
        await using var _ = server;
        var a = await ChatHost.InstallAsync(standIns);
        var b = await ChatHost.InstallAsync(standIns);
        var room = await a.GetRequiredService<IChatService>().GetOrCreateActiveSessionAsync();
        // a's call service is built with a transcription engine whose start throws
        // FileNotFoundException; b keeps its normal service.
        var (voiceA, voiceB) = (ChatHost.CallServiceWith(a, new FailingTranscription()), b.GetRequiredService<IVoiceCallService>());
        await using var listenB = b.GetRequiredService<IChatService>().Connect(room.Id);
        await ChatHost.NextAsync<EventArgs>(f => listenB.RoomUpdated += (_, e) => f(e));
        voiceB.Listen(listenB);
        var incoming = ChatHost.NextAsync<IncomingCallEvent>(f => voiceB.IncomingCall += (_, e) => f(e));
        // Waits for a to reach InCall, which shows that the failed caption start did not stop the
        // call.
        var aInCall = ChatHost.NextAsync<VoiceCallState>(f => voiceA.CallStateChanged += (_, s) => { if (s == VoiceCallState.InCall) f(s); });
        await using var callA = a.GetRequiredService<IChatService>().Connect(room.Id);
        // a's connection must be live before the call is begun on it.
        await ChatHost.NextAsync<EventArgs>(f => callA.RoomUpdated += (_, e) => f(e));

        await voiceA.BeginCallAsync(room.Id, callA);
        await incoming;
        await voiceB.AcceptIncomingAsync();
        await aInCall;
        // Ending from InCall returns a to Idle even though captions never started.
        await voiceA.EndCurrentAsync();

        Assert.Equal(VoiceCallState.Idle, voiceA.State);
    }

    [Fact]
    public async Task The_Whisper_model_is_fetched_once_into_the_shared_voice_folder()
    {
        var (server, standIns) = await StandInServers.StartAsync();
        await using var _ = server;
        var model = new ModelHost();
        var sp = await ChatHost.InstallAsync(standIns);
        // The manager as AddAIChatVoice builds it; the model's host is named in the code, so the client's handler plays it.
        var models = ActivatorUtilities.CreateInstance<WhisperModelManager>(sp, new HttpClient(model));
        var progress = new List<WhisperModelProgress>();

        // The first call downloads the model and reports progress; the second must return the same
        // path without a new request.
        var path = await models.EnsureModelAsync(new Progress<WhisperModelProgress>(progress.Add));
        Assert.Equal(path, await models.EnsureModelAsync());

        Assert.True(models.IsModelInstalled);
        // The model file lands under the shared storage root in voice/whisper.
        Assert.Equal(Path.Combine(sp.GetRequiredService<ISharedStorage>().Root, "voice", "whisper", "ggml-base.en.bin"), path);
        Assert.Equal(ModelHost.Body, await File.ReadAllBytesAsync(path));
        // One request for two ensure calls: the second found the file already installed.
        Assert.Equal(1, model.Requests);
    }

    /// <summary>A transcription engine that cannot start (its model is missing).</summary>
    private sealed class FailingTranscription : ILiveTranscriptionService
    {
        /// <summary>
        /// Empty accessors: this engine never produces chunks.
        /// </summary>
        public event EventHandler<LocalTranscriptChunk>? ChunkProduced { add { } remove { } }
        public Task StartAsync(Stream audio, CancellationToken ct) => Task.FromException(new FileNotFoundException("ggml-base.en.bin"));
        public Task StopAsync() => Task.CompletedTask;
    }

    /// <summary>The model host: serves a small body for the model file.</summary>
    private sealed class ModelHost : HttpMessageHandler
    {
        /// <summary>
        /// The served file content, compared byte for byte with what lands on disk.
        /// </summary>
        public static readonly byte[] Body = [1, 2, 3, 4, 5];
        /// <summary>
        /// Counts every request for the single-fetch check.
        /// </summary>
        public int Requests;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Requests++;
            // Only a path ending in the model's file name gets the body and anything else is 404,
            // so a download from a wrong path fails the test.
            return Task.FromResult(request.RequestUri!.AbsolutePath.EndsWith("/ggml-base.en.bin")
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }
}
