/*
 * Runs a one-to-one WebRTC voice call. A chat room connection carries the signalling frames:
 * invite, accept, decline, offer and answer, ICE candidates, end, and transcript chunks.
 * Install-authenticated REST calls to a worker create the call row and mint TURN credentials, and
 * when the call ends they upload the recording and transcript and finalize the call. The initiator
 * sends call-invite from BeginCallAsync, the callee replies call-accept from AcceptIncomingAsync,
 * the initiator then builds its peer and sends the offer, and the callee builds its peer on that
 * offer and answers. Once media connects, microphone PCM is copied into a buffer that live
 * transcription reads, and local and remote transcript chunks collect in one list. State changes
 * go through SetState, and CleanupAsync tears down media and clears every per-call buffer before
 * the service returns to Idle.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

using Microsoft.Extensions.Logging;

using SIPSorcery.Media;
using SIPSorcery.Net;

using GalteVex.V2.Chat.Services;
using GalteVex.V2.Core.Telemetry;
using GalteVex.V2.Registration;
using GalteVex.V2.WebRtc.Audio;

using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.FFmpeg;

namespace GalteVex.V2.Chat.Voice.Services;

/// <summary>
/// Default <see cref="IVoiceCallService"/>. Owns one <see cref="RTCPeerConnection"/>
/// + one <see cref="FFmpegMicrophoneSource"/> while a call is active;
/// drives <see cref="ILiveTranscriptionService"/> from the captured
/// audio.
/// </summary>
public sealed class VoiceCallService : IVoiceCallService, IAsyncDisposable
{
    /// <summary>
    /// Process-wide flag shared by all instances: 0 until FFmpeg has been initialised, then set to
    /// 1 exactly once through Interlocked in EnsureFFmpegInitialised.
    /// </summary>
    private static int _ffmpegInitialised;

    private readonly ILiveTranscriptionService _stt;
    private readonly HttpClient _http;
    /// <summary>
    /// Checked together with _installId by CanCallInstallBearerRest; when either is null the TURN,
    /// upload and finalize helpers skip their request, while BeginCallAsync and BuildRequestAsync
    /// throw.
    /// </summary>
    private readonly FileBackedRegistrationStore? _store;
    private readonly IInstallIdProvider? _installId;
    private readonly ChatVoiceOptions _options;
    private readonly ILogger<VoiceCallService> _log;

    /// <summary>
    /// Held only around BeginCallAsync's Idle check and its move to Ringing, so two concurrent
    /// begins cannot both pass that check.
    /// </summary>
    private readonly object _stateGate = new();
    /// <summary>
    /// Local and remote chunks in arrival order; sorted by offset for the transcript upload, taken
    /// unsorted for the finalize preview, and emptied by CleanupAsync.
    /// </summary>
    private readonly List<TranscriptChunk> _allChunks = new();
    /// <summary>
    /// Receives both inbound RTP audio payloads and local raw PCM for the whole call; uploaded at
    /// the end of EndCurrentAsync and reset to length 0 in CleanupAsync.
    /// </summary>
    private readonly MemoryStream _recordingBuffer = new();
    /// <summary>
    /// Holds only local microphone PCM for the transcription pump; writers lock on this stream
    /// object itself.
    /// </summary>
    private readonly MemoryStream _localCaptureBuffer = new();

    private RTCPeerConnection? _pc;
    private FFmpegMicrophoneSource? _micSource;
    private SipsorceryAudioSink? _speakerSink;
    /// <summary>
    /// Connection of the current call, subscribed to OnRemoteCallSignal; set by BeginCallAsync or
    /// by an invite heard in OnListenedSignal, and unsubscribed and nulled by CleanupAsync.
    /// </summary>
    private IChatRoomConnection? _signaling;
    /// <summary>
    /// Room watched for incoming invites; unlike _signaling it survives CleanupAsync and is only
    /// replaced by Listen or released by DisposeAsync.
    /// </summary>
    private IChatRoomConnection? _listening;
    /// <summary>
    /// TURN entries for the current call; appended after the STUN entries when the peer is built,
    /// so they must be fetched before BuildPeerConnection runs.
    /// </summary>
    private List<RTCIceServer> _turnServers = new();
    /// <summary>
    /// Copied from CurrentCall.StartedUtc; EndCurrentAsync measures the reported duration from it.
    /// </summary>
    private DateTimeOffset _callStartedUtc;
    /// <summary>
    /// Only the initiator answers call-accept by building the peer and sending the offer; the
    /// callee waits for call-offer instead.
    /// </summary>
    private bool _isInitiator;
    private bool _muted;
    /// <summary>
    /// Sent in the initiator's invite; on the callee side HandleInviteAsync overwrites it with the
    /// flag read from the invite.
    /// </summary>
    private bool _recordingConsentRequired = true;

    // Voice needs install-bearer REST (TURN creds, /calls/start, /recording,
    // /finalize) for call-record finalization. Without the store and the
    // install id those calls are skipped.
    private bool CanCallInstallBearerRest => _store is not null && _installId is not null;

    /// <summary>
    /// DI-friendly ctor — <see cref="ChatVoiceCallService"/> composition layer
    /// constructs this with the consumer's install-bearer REST + writer.
    /// </summary>
    public VoiceCallService(
        ILiveTranscriptionService stt,
        HttpClient http,
        FileBackedRegistrationStore store,
        IInstallIdProvider installId,
        ChatVoiceOptions options,
        ILogger<VoiceCallService> log)
    {
        _stt = stt;
        _http = http;
        _store = store;
        _installId = installId;
        _options = options;
        _log = log;
        // Subscribed once for the service's lifetime rather than per call; DisposeAsync removes
        // it, and OnLocalTranscriptChunk drops chunks that arrive while no call is current.
        _stt.ChunkProduced += OnLocalTranscriptChunk;
    }

    // ------------------------------------------------------------------
    // IVoiceCallService surface
    // ------------------------------------------------------------------

    /// <inheritdoc />
    public VoiceCallState State { get; private set; }

    /// <inheritdoc />
    public ActiveCallInfo? CurrentCall { get; private set; }

    /// <inheritdoc />
    public event EventHandler<IncomingCallEvent>? IncomingCall;

    /// <inheritdoc />
    public event EventHandler<VoiceCallState>? CallStateChanged;

    /// <inheritdoc />
    public event EventHandler<TranscriptChunk>? LiveTranscriptChunk;

    /// <inheritdoc />
    public event EventHandler<CallEndedInfo>? CallEnded;

    /// <inheritdoc />
    public void Listen(IChatRoomConnection connection)
    {
        // Detaching from the previous room stops a replaced connection from still delivering
        // invites; calling Listen twice with the same connection detaches and re-attaches it,
        // leaving a single subscription.
        if (_listening is not null) _listening.CallSignalReceived -= OnListenedSignal;
        _listening = connection;
        connection.CallSignalReceived += OnListenedSignal;
    }

    /// <summary>
    /// An invitation heard while idle makes the listened room the call's signalling connection; every
    /// other frame there is for a call already signalled on it.
    /// </summary>
    private void OnListenedSignal(object? sender, CallSignalFrame frame)
    {
        // Only an invite that arrives while Idle is acted on here; once _signaling subscribes to
        // OnRemoteCallSignal, that handler receives the call's later frames.
        if (frame.Type != "call-invite" || State != VoiceCallState.Idle || sender is not IChatRoomConnection connection) return;
        _signaling = connection;
        _signaling.CallSignalReceived += OnRemoteCallSignal;
        _isInitiator = false;
        // The frame already being delivered is passed on directly so that HandleInviteAsync runs
        // for this invite.
        OnRemoteCallSignal(sender, frame);
    }

    /// <inheritdoc />
    public async Task BeginCallAsync(string sessionId, IChatRoomConnection connection, CancellationToken ct = default)
    {
        // The check and the move to Ringing share the lock, so a second caller sees Ringing and
        // throws instead of starting a parallel call.
        lock (_stateGate)
        {
            if (State != VoiceCallState.Idle)
            {
                throw new InvalidOperationException($"Cannot begin call in state {State}.");
            }
            SetState(VoiceCallState.Ringing);
        }
        try
        {
            // Checked after the state change, so this failure still goes through the catch below
            // and returns the service to Idle.
            if (!CanCallInstallBearerRest)
            {
                throw new InvalidOperationException("BeginCallAsync requires install-bearer REST (consumer side). " +
                    "Operator-initiated calls are deferred to a follow-up that wires Entra-bearer REST.");
            }
            EnsureFFmpegInitialised();
            // Subscribed before the invite goes out, so a fast call-accept or call-decline from
            // the peer is not missed.
            _signaling = connection;
            _signaling.CallSignalReceived += OnRemoteCallSignal;
            _isInitiator = true;

            // The worker's call id is required before anything is signalled; a non-success status
            // or a missing id throws into the catch below.
            var callId = await StartCallRowAsync(sessionId, ct).ConfigureAwait(false);
            // StartedUtc is set here, before ringing, so the duration reported at the end also
            // counts the time spent waiting for an answer.
            CurrentCall = new ActiveCallInfo(callId, sessionId, _recordingConsentRequired, IsInitiator: true, DateTimeOffset.UtcNow);
            _callStartedUtc = CurrentCall.StartedUtc;

            // Mint TURN credentials BEFORE building the peer connection so the
            // ICE server list is populated when constructing the RTC.
            await FetchTurnCredentialsAsync(sessionId, ct).ConfigureAwait(false);
            // The peer connection is not built here; BuildPeerAndSendOfferAsync builds it when the
            // callee's call-accept arrives.
            await connection.SendCallSignalAsync("call-invite", callId,
                new Dictionary<string, object?> { ["recording_consent_required"] = _recordingConsentRequired }, ct).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // CleanupAsync unsubscribes _signaling and clears the TURN list and buffers before the
            // state returns to Idle and the original exception is rethrown.
            await CleanupAsync().ConfigureAwait(false);
            SetState(VoiceCallState.Idle);
            throw;
        }
    }

    /// <inheritdoc />
    public async Task AcceptIncomingAsync(CancellationToken ct = default)
    {
        // Both values are set only by an invite heard through Listen, so accepting without a
        // pending invite throws.
        if (CurrentCall is null || _signaling is null)
        {
            throw new InvalidOperationException("No incoming call to accept.");
        }
        SetState(VoiceCallState.Connecting);
        EnsureFFmpegInitialised();

        // TURN entries are fetched before call-accept is sent, so _turnServers is already filled
        // when the offer arrives and HandleOfferAsync builds the peer.
        await FetchTurnCredentialsAsync(CurrentCall.SessionId, ct).ConfigureAwait(false);
        await _signaling.SendCallSignalAsync("call-accept", CurrentCall.CallId, null, ct).ConfigureAwait(false);
        // Don't build the peer connection here. Wait for the initiator's
        // offer, then handle it in HandleOfferAsync (which builds the peer
        // connection right before processing the offer).
    }

    /// <inheritdoc />
    public async Task DeclineIncomingAsync(string reason = "declined", CancellationToken ct = default)
    {
        // With no pending call this is a silent no-op rather than an error.
        if (CurrentCall is null || _signaling is null)
        {
            return;
        }
        // The decline is sent before CleanupAsync, because cleanup nulls _signaling.
        await _signaling.SendCallSignalAsync("call-decline", CurrentCall.CallId,
            new Dictionary<string, object?> { ["reason"] = reason }, ct).ConfigureAwait(false);
        await CleanupAsync().ConfigureAwait(false);
        SetState(VoiceCallState.Idle);
    }

    /// <inheritdoc />
    public async Task EndCurrentAsync(string reason = "normal", CancellationToken ct = default)
    {
        // Both are captured before any await, because CleanupAsync and concurrent signal handlers
        // may null the fields during the steps below.
        var call = CurrentCall;
        var connection = _signaling;
        // An end already under way (e.g. the peer's call-end echoing this side's own) is not run twice.
        if (call is null || State == VoiceCallState.Ending)
        {
            return;
        }

        // Setting Ending first makes the state-change handler's "error" end and an echoed call-end
        // return at the check above.
        SetState(VoiceCallState.Ending);

        // Notify the peer first so they close their end.
        try
        {
            if (connection is not null)
            {
                await connection.SendCallSignalAsync("call-end", call.CallId,
                    new Dictionary<string, object?> { ["reason"] = reason }, ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex) { _log.LogDebug(ex, "call-end signalling failed"); }

        // Clamped at 0 and truncated by the int cast, so a call whose start was 125.7 seconds ago
        // reports 125.
        var duration = (int)Math.Max(0.0, (DateTimeOffset.UtcNow - _callStartedUtc).TotalSeconds);

        // Finalise: upload WAV, upload transcript text, call /finalize so
        // the worker writes the chat message. Do this BEFORE cleanup so
        // the audio buffers are still populated.
        try { await UploadRecordingAsync(call.SessionId, call.CallId, ct).ConfigureAwait(false); }
        catch (Exception ex) { _log.LogWarning(ex, "Recording upload failed"); }

        try { await UploadTranscriptAsync(call.SessionId, call.CallId, ct).ConfigureAwait(false); }
        catch (Exception ex) { _log.LogWarning(ex, "Transcript upload failed"); }

        string? appendedMessageId = null;
        // When finalize fails or is skipped, the CallEnded event carries a null message id.
        try { appendedMessageId = await FinalizeCallAsync(call.SessionId, call.CallId, duration, reason, ct).ConfigureAwait(false); }
        catch (Exception ex) { _log.LogWarning(ex, "Call finalize failed"); }

        // CallEnded is raised only after media and buffers are torn down, and CurrentCall is
        // cleared after the event so that State reaches Idle last.
        await CleanupAsync().ConfigureAwait(false);
        CallEnded?.Invoke(this, new CallEndedInfo(call.CallId, call.SessionId, duration, reason, appendedMessageId));
        CurrentCall = null;
        SetState(VoiceCallState.Idle);
    }

    /// <inheritdoc />
    public void SetMuted(bool muted)
    {
        // Stored even when no microphone exists yet; the pause or resume below applies only to a
        // live source.
        _muted = muted;
        if (_micSource is not null)
        {
            try
            {
                if (muted)
                {
                    // The pause and resume tasks are waited on synchronously, so the caller blocks
                    // until the source applies the change; failures are only logged.
                    _micSource.PauseAudio().GetAwaiter().GetResult();
                }
                else
                {
                    _micSource.ResumeAudio().GetAwaiter().GetResult();
                }
            }
            catch (Exception ex) { _log.LogDebug(ex, "Mute toggle failed"); }
        }
    }

    // ------------------------------------------------------------------
    // Signalling: remote events
    // ------------------------------------------------------------------

    private async void OnRemoteCallSignal(object? sender, CallSignalFrame frame)
    {
        // The handler is async void, so every exception must be caught here; otherwise it would
        // escape the event invocation unobserved by the sender.
        try
        {
            switch (frame.Type)
            {
                case "call-invite":
                    await HandleInviteAsync(frame).ConfigureAwait(false);
                    break;
                case "call-accept":
                    // A call-accept reaching the callee's own handler is ignored, because only the
                    // initiator makes the offer.
                    if (_isInitiator)
                    {
                        await BuildPeerAndSendOfferAsync().ConfigureAwait(false);
                    }
                    break;
                case "call-decline":
                    // A decline ends the call with duration 0 and no message id, and skips the
                    // upload and finalize steps that EndCurrentAsync performs.
                    await CleanupAsync().ConfigureAwait(false);
                    if (CurrentCall is { } declined) CallEnded?.Invoke(this, new CallEndedInfo(declined.CallId, declined.SessionId, 0, "declined", null));
                    CurrentCall = null;
                    SetState(VoiceCallState.Idle);
                    break;
                case "call-offer":
                    await HandleOfferAsync(frame).ConfigureAwait(false);
                    break;
                case "call-answer":
                    HandleAnswer(frame);
                    break;
                case "call-ice":
                    HandleIceCandidate(frame);
                    break;
                case "call-end":
                    // If this side is already ending, for example after hanging up itself,
                    // EndCurrentAsync returns at once.
                    await EndCurrentAsync("remote-hangup").ConfigureAwait(false);
                    break;
                case "call-transcript-chunk":
                    OnRemoteTranscriptChunk(frame);
                    break;
            }
        }
        catch (Exception ex) { _log.LogError(ex, "Call signalling handler failed for {Type}", frame.Type); }
    }

    private Task HandleInviteAsync(CallSignalFrame frame)
    {
        // Consent counts as required only for a JSON literal true; a missing property, false or a
        // string such as "true" all give false.
        var consent = frame.Raw.TryGetProperty("recording_consent_required", out var consentEl)
            && consentEl.ValueKind == JsonValueKind.True;
        _recordingConsentRequired = consent;
        // The session id comes from the signalling connection, or is empty when there is none.
        CurrentCall = new ActiveCallInfo(frame.CallId, _signaling?.SessionId ?? "", consent, IsInitiator: false, DateTimeOffset.UtcNow);
        _callStartedUtc = CurrentCall.StartedUtc;
        SetState(VoiceCallState.IncomingRinging);
        // IncomingCall is raised after State is IncomingRinging, so a handler can call
        // AcceptIncomingAsync or DeclineIncomingAsync at once.
        IncomingCall?.Invoke(this, new IncomingCallEvent(frame.CallId, CurrentCall.SessionId, frame.From, consent));
        return Task.CompletedTask;
    }

    private async Task BuildPeerAndSendOfferAsync()
    {
        SetState(VoiceCallState.Connecting);
        // The peer is built with the audio track added before createOffer, so the offer's SDP
        // includes the audio section.
        BuildPeerConnection();

        var offer = _pc!.createOffer(null);
        await _pc!.setLocalDescription(offer).ConfigureAwait(false);
        await _signaling!.SendCallSignalAsync("call-offer", CurrentCall!.CallId,
            new Dictionary<string, object?> { ["sdp"] = offer.sdp }).ConfigureAwait(false);
    }

    private async Task HandleOfferAsync(CallSignalFrame frame)
    {
        // Build the peer connection (no-op when it already exists) before
        // processing the incoming offer.
        BuildPeerConnection();

        // A missing or null sdp becomes an empty string, which makes setRemoteDescription fail;
        // the warning is logged and no answer is sent.
        var sdp = frame.Raw.TryGetProperty("sdp", out var sdpEl) ? sdpEl.GetString() ?? "" : "";
        var result = _pc!.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = sdp });
        if (result != SetDescriptionResultEnum.OK)
        {
            _log.LogWarning("setRemoteDescription(offer) returned {Result}", result);
            return;
        }

        // The answer is created only after the remote offer was accepted, so it reflects the
        // formats negotiated from that offer.
        var answer = _pc.createAnswer(null);
        await _pc.setLocalDescription(answer).ConfigureAwait(false);
        await _signaling!.SendCallSignalAsync("call-answer", CurrentCall!.CallId,
            new Dictionary<string, object?> { ["sdp"] = answer.sdp }).ConfigureAwait(false);
    }

    private void HandleAnswer(CallSignalFrame frame)
    {
        var sdp = frame.Raw.TryGetProperty("sdp", out var sdpEl) ? sdpEl.GetString() ?? "" : "";
        // If no peer exists, the null result is not OK and the warning is still logged.
        var result = _pc?.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = sdp });
        if (result != SetDescriptionResultEnum.OK)
        {
            _log.LogWarning("setRemoteDescription(answer) returned {Result}", result);
        }
    }

    private void HandleIceCandidate(CallSignalFrame frame)
    {
        var candidate = frame.Raw.TryGetProperty("candidate", out var cEl) ? cEl.GetString() ?? "" : "";
        // A frame without a candidate string is ignored.
        if (string.IsNullOrEmpty(candidate))
        {
            return;
        }
        try
        {
            // The peer sends its candidate's toJSON() text, so it is parsed back into the init it serialises.
            _pc?.addIceCandidate(JsonSerializer.Deserialize<RTCIceCandidateInit>(candidate)!);
        }
        catch (Exception ex) { _log.LogDebug(ex, "addIceCandidate failed"); }
    }

    // ------------------------------------------------------------------
    // WebRTC peer
    // ------------------------------------------------------------------

    private void BuildPeerConnection()
    {
        // Building is idempotent, so an offer arriving for a peer that already exists reuses it.
        if (_pc is not null)
        {
            return;
        }

        // STUN entries come first and TURN entries follow; one STUN URL plus two fetched TURN
        // entries yields three ICE servers.
        var iceServers = _options.StunUrls.Select(u => new RTCIceServer { urls = u }).ToList();
        iceServers.AddRange(_turnServers);

        var config = new RTCConfiguration
        {
            iceServers = iceServers,
        };

        _pc = new RTCPeerConnection(config);
        // The microphone and speaker are created with the peer, so CleanupAsync closes all three
        // together.
        _micSource = new FFmpegMicrophoneSource("", new AudioEncoder(false, false), 960);
        _speakerSink = new SipsorceryAudioSink(new AudioEncoder(false, false), _log);

        // Outbound audio track. RTCPeerConnection.addTrack hands this to
        // SIPSorcery's SDP negotiation. The encoded mic samples route into
        // the peer connection via the delegate set below.
        var sendFormats = _micSource.GetAudioSourceFormats();
        var sendTrack = new MediaStreamTrack(sendFormats, MediaStreamStatusEnum.SendRecv);
        _pc.addTrack(sendTrack);
        // Encoded microphone samples go straight to the peer for sending, while raw samples go to
        // OnLocalRawSample for transcription and recording.
        _micSource.OnAudioSourceEncodedSample += _pc.SendAudio;
        _micSource.OnAudioSourceRawSample += OnLocalRawSample;

        // Negotiated audio formats fan out to BOTH the encoder source AND the
        // speaker sink.
        _pc.OnAudioFormatsNegotiated += fmts =>
        {
            // The first negotiated format is applied to both capture and playback, so both
            // directions use the same codec.
            var chosen = fmts.First();
            _micSource!.SetAudioSourceFormat(chosen);
            _speakerSink?.SetAudioSinkFormat(chosen);
        };

        _pc.OnRtpPacketReceived += (rep, type, rtp) =>
        {
            // Only non-empty audio payloads are kept; each is written to the recording buffer
            // before playback, so a failing speaker sink does not stop recording.
            if (type == SDPMediaTypesEnum.audio && rtp.Payload is { Length: > 0 })
            {
                _recordingBuffer.Write(rtp.Payload, 0, rtp.Payload.Length);

                // Feed inbound RTP into the speaker sink so the remote audio
                // is played.
                try
                {
                    _speakerSink?.GotAudioRtp(
                        rep,
                        rtp.Header.SyncSource,
                        (uint)rtp.Header.SequenceNumber,
                        rtp.Header.Timestamp,
                        rtp.Header.PayloadType,
                        rtp.Header.MarkerBit == 1,
                        rtp.Payload);
                }
                catch (Exception ex) { _log.LogDebug(ex, "Speaker GotAudioRtp failed"); }
            }
        };

        // Candidates are trickled as they are found; once CleanupAsync has nulled _signaling, or
        // when no call is current, they are dropped.
        _pc.onicecandidate += async candidate =>
        {
            if (candidate is null || _signaling is null || CurrentCall is null)
            {
                return;
            }
            try
            {
                await _signaling.SendCallSignalAsync("call-ice", CurrentCall.CallId,
                    new Dictionary<string, object?> { ["candidate"] = candidate.toJSON() }).ConfigureAwait(false);
            }
            catch (Exception ex) { _log.LogDebug(ex, "ICE candidate signalling failed"); }
        };

        // Connected moves the call to InCall and starts transcription; failed or disconnected ends
        // the call with reason "error", which EndCurrentAsync ignores if an end is already
        // running.
        _pc.onconnectionstatechange += async state =>
        {
            _log.LogDebug("WebRTC connection state: {State}", state);
            if (state == RTCPeerConnectionState.connected)
            {
                await OnPeerConnectedAsync().ConfigureAwait(false);
            }
            else if (state == RTCPeerConnectionState.failed || state == RTCPeerConnectionState.disconnected)
            {
                await EndCurrentAsync("error").ConfigureAwait(false);
            }
        };

        // Start both mic capture AND the speaker sink.
        _micSource.StartAudio();
        _speakerSink?.StartAudioSink();
    }

    private async Task OnPeerConnectedAsync()
    {
        // Reaching InCall happens only here, from the peer's connected state.
        SetState(VoiceCallState.InCall);
        // Transcription starts only once media is connected and always uses
        // CancellationToken.None, so it runs until CleanupAsync stops it. A failed start is caught
        // here, so it cannot escape the async void state handler; the call goes on without captions.
        try { await _stt.StartAsync(_localCaptureBuffer, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception ex) { _log.LogWarning(ex, "Live transcription failed to start; the call goes on without captions."); }
    }

    // ------------------------------------------------------------------
    // Audio + transcription pipeline
    // ------------------------------------------------------------------

    private void OnLocalRawSample(SIPSorceryMedia.Abstractions.AudioSamplingRatesEnum samplingRate, uint durationMs, short[] samples)
    {
        // Mirror raw PCM into a separate buffer the STT pump reads; the write holds the buffer's
        // lock, which the pump also takes, so it never reads a write half done.
        var bytes = MemoryMarshal.AsBytes(samples.AsSpan()).ToArray();
        // For example, 480 samples become 960 bytes of little-endian-on-this-platform PCM appended
        // to each buffer.
        lock (_localCaptureBuffer) _localCaptureBuffer.Write(bytes, 0, bytes.Length);
        // Also keep the full call for the persisted voice-note artefact.
        _recordingBuffer.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Async void event handler: chunks arriving after CurrentCall is cleared are dropped, and the
    /// send below is wrapped so a failure cannot escape.
    /// </summary>
    private async void OnLocalTranscriptChunk(object? sender, LocalTranscriptChunk chunk)
    {
        var call = CurrentCall;
        if (call is null)
        {
            return;
        }

        // Tagged "local" here; the peer stores the same text under "remote" when it receives the
        // call-transcript-chunk frame sent below.
        var entry = new TranscriptChunk(call.CallId, "local", chunk.Text, chunk.OffsetMilliseconds);
        _allChunks.Add(entry);
        LiveTranscriptChunk?.Invoke(this, entry);

        // Ship to the worker so the remote peer's UI sees the same text in
        // real time. Fire-and-forget errors are logged but don't break
        // the call.
        try
        {
            if (_signaling is not null)
            {
                await _signaling.SendCallSignalAsync("call-transcript-chunk", call.CallId,
                    new Dictionary<string, object?>
                    {
                        ["text"] = chunk.Text,
                        ["t_offset_ms"] = chunk.OffsetMilliseconds,
                    }).ConfigureAwait(false);
            }
        }
        catch (Exception ex) { _log.LogDebug(ex, "Transcript chunk broadcast failed"); }
    }

    private void OnRemoteTranscriptChunk(CallSignalFrame frame)
    {
        var call = CurrentCall;
        if (call is null)
        {
            return;
        }

        var text = frame.Raw.TryGetProperty("text", out var tEl) ? tEl.GetString() ?? "" : "";
        // The offset is used only when it is a JSON number; otherwise the chunk gets offset 0.
        var offsetMs = frame.Raw.TryGetProperty("t_offset_ms", out var oEl) && oEl.ValueKind == JsonValueKind.Number
            ? oEl.GetInt32()
            : 0;
        // Chunks without text are dropped, so they never reach the list or the event.
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        var entry = new TranscriptChunk(call.CallId, "remote", text, offsetMs);
        _allChunks.Add(entry);
        LiveTranscriptChunk?.Invoke(this, entry);
    }

    // ------------------------------------------------------------------
    // Worker REST helpers
    // ------------------------------------------------------------------

    private async Task FetchTurnCredentialsAsync(string sessionId, CancellationToken ct)
    {
        // Cleared first, so a previous call's credentials are never reused and every early return
        // leaves a STUN-only list.
        _turnServers.Clear();
        if (!_options.UseTurn)
        {
            return;
        }
        if (!CanCallInstallBearerRest)
        {
            _log.LogDebug("TURN fetch skipped: no install-bearer (operator side). STUN-only fallback.");
            return;
        }

        try
        {
            using var req = await BuildRequestAsync(HttpMethod.Get, $"v1/chat/sessions/{Uri.EscapeDataString(sessionId)}/turn-credentials", ct).ConfigureAwait(false);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // A 503 means the worker has no TURN configured and is logged at information level;
            // any other failure status logs a warning; both continue with STUN only.
            if (resp.StatusCode == HttpStatusCode.ServiceUnavailable)
            {
                // TURN not configured on the worker — fall through with
                // STUN-only ICE servers.
                _log.LogInformation("TURN not configured on worker — falling back to STUN-only.");
                return;
            }
            if (!resp.IsSuccessStatusCode)
            {
                _log.LogWarning("TURN mint returned HTTP {Status} — STUN-only fallback.", (int)resp.StatusCode);
                return;
            }
            await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);

            ParseIceServersInto(doc.RootElement, _turnServers);
            if (_turnServers.Count > 0)
            {
                _log.LogDebug("TURN credentials acquired ({Count} ICE server entries).", _turnServers.Count);
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "TURN credential fetch failed — STUN-only fallback.");
        }
    }

    /// <summary>
    /// Parses an <c>iceServers</c> payload (either an array or a
    /// singular-object shape) from a parsed JSON response root into
    /// <c>into</c>.
    /// </summary>
    private static void ParseIceServersInto(JsonElement root, List<RTCIceServer> into)
    {
        // A response without iceServers adds nothing.
        if (!root.TryGetProperty("iceServers", out var iceArr))
        {
            return;
        }

        if (iceArr.ValueKind == JsonValueKind.Array)
        {
            foreach (var srv in iceArr.EnumerateArray())
            {
                ParseOneIceServer(srv, into);
            }
        }
        else if (iceArr.ValueKind == JsonValueKind.Object)
        {
            // A single object is handled like a one-element array.
            ParseOneIceServer(iceArr, into);
        }
    }

    private static void ParseOneIceServer(JsonElement srv, List<RTCIceServer> into)
    {
        // Username and credential are read once and shared by every URL of this entry; a missing
        // value becomes an empty string.
        var username = srv.TryGetProperty("username", out var u) ? u.GetString() : null;
        var credential = srv.TryGetProperty("credential", out var c) ? c.GetString() : null;
        // An entry without urls is skipped entirely.
        if (!srv.TryGetProperty("urls", out var urlsEl))
        {
            return;
        }

        if (urlsEl.ValueKind == JsonValueKind.String)
        {
            into.Add(new RTCIceServer
            {
                urls = urlsEl.GetString() ?? "",
                username = username ?? "",
                credential = credential ?? "",
            });
        }
        else if (urlsEl.ValueKind == JsonValueKind.Array)
        {
            // The array form yields one RTCIceServer per non-empty URL;
            // {"urls":["a","b"],"username":"u"} adds two entries, both with username u.
            foreach (var url in urlsEl.EnumerateArray())
            {
                var urlStr = url.GetString();
                if (!string.IsNullOrEmpty(urlStr))
                {
                    into.Add(new RTCIceServer
                    {
                        urls = urlStr,
                        username = username ?? "",
                        credential = credential ?? "",
                    });
                }
            }
        }
    }

    private async Task<string> StartCallRowAsync(string sessionId, CancellationToken ct)
    {
        using var req = await BuildRequestAsync(HttpMethod.Post, $"v1/chat/sessions/{Uri.EscapeDataString(sessionId)}/calls", ct).ConfigureAwait(false);
        // The row is created with an empty JSON object body.
        req.Content = JsonContent.Create(new { }, options: null);
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        // A non-success status throws here and reaches BeginCallAsync's catch, which cleans up and
        // rethrows.
        resp.EnsureSuccessStatusCode();
        await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
        // The response must have the shape {"call":{"id":...}}; a missing property throws, and a
        // null id throws the message below.
        return doc.RootElement.GetProperty("call").GetProperty("id").GetString()
            ?? throw new InvalidOperationException("worker returned no call id");
    }

    private async Task UploadRecordingAsync(string sessionId, string callId, CancellationToken ct)
    {
        if (!CanCallInstallBearerRest)
        {
            _log.LogDebug("Recording upload skipped (no install-bearer).");
            return;
        }
        // Nothing is uploaded when no audio was captured, for example for a call that never
        // connected media.
        if (_recordingBuffer.Length == 0)
        {
            return;
        }
        _recordingBuffer.Position = 0;

        using var req = await BuildRequestAsync(HttpMethod.Post,
            $"v1/chat/sessions/{Uri.EscapeDataString(sessionId)}/calls/{Uri.EscapeDataString(callId)}/recording", ct).ConfigureAwait(false);
        using var multipart = new MultipartFormDataContent();
        // The upload reads its own copy of the buffer, independent of the live stream that
        // CleanupAsync resets later.
        using var contentStream = new StreamContent(new MemoryStream(_recordingBuffer.ToArray()));
        contentStream.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        multipart.Add(contentStream, "file", callId + ".wav");
        req.Content = multipart;
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        // A failed status is only logged, so EndCurrentAsync goes on to the transcript upload and
        // finalize.
        if (!resp.IsSuccessStatusCode)
        {
            _log.LogWarning("Recording upload returned HTTP {Status}", (int)resp.StatusCode);
        }
    }

    private async Task UploadTranscriptAsync(string sessionId, string callId, CancellationToken ct)
    {
        if (!CanCallInstallBearerRest)
        {
            _log.LogDebug("Transcript upload skipped (no install-bearer).");
            return;
        }
        // With no chunks, no transcript file is sent.
        if (_allChunks.Count == 0)
        {
            return;
        }

        var sb = new StringBuilder();
        // Sorting by offset interleaves both sides; OrderBy is stable, so chunks with equal
        // offsets keep their arrival order.
        foreach (var c in _allChunks.OrderBy(x => x.OffsetMilliseconds))
        {
            // Each line reads like "[01:15] local: text" for offset 75000; mm is the minutes
            // component, so 62 minutes 5 seconds prints as 02:05.
            sb.AppendLine($"[{TimeSpan.FromMilliseconds(c.OffsetMilliseconds):mm\\:ss}] {c.From}: {c.Text}");
        }
        var bytes = Encoding.UTF8.GetBytes(sb.ToString());

        using var req = await BuildRequestAsync(HttpMethod.Post,
            $"v1/chat/sessions/{Uri.EscapeDataString(sessionId)}/calls/{Uri.EscapeDataString(callId)}/transcript", ct).ConfigureAwait(false);
        using var multipart = new MultipartFormDataContent();
        using var byteContent = new ByteArrayContent(bytes);
        byteContent.Headers.ContentType = new MediaTypeHeaderValue("text/plain") { CharSet = "utf-8" };
        multipart.Add(byteContent, "file", callId + ".transcript.txt");
        req.Content = multipart;
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            _log.LogWarning("Transcript upload returned HTTP {Status}", (int)resp.StatusCode);
        }
    }

    private async Task<string?> FinalizeCallAsync(string sessionId, string callId, int duration, string reason, CancellationToken ct)
    {
        if (!CanCallInstallBearerRest)
        {
            _log.LogDebug("Finalize skipped (no install-bearer).");
            return null;
        }
        // Finalize preview: first 6 chunks of the call's transcript, joined for
        // inline display.
        var preview = string.Join("  ", _allChunks.Take(6).Select(c => c.Text));
        using var req = await BuildRequestAsync(HttpMethod.Post,
            $"v1/chat/sessions/{Uri.EscapeDataString(sessionId)}/calls/{Uri.EscapeDataString(callId)}/finalize", ct).ConfigureAwait(false);
        req.Content = JsonContent.Create(new { duration_seconds = duration, end_reason = reason, preview });
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            _log.LogWarning("Finalize returned HTTP {Status}", (int)resp.StatusCode);
            return null;
        }
        await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
        // The message id is optional in the response; when it is absent, CallEnded reports null.
        return doc.RootElement.TryGetProperty("appended_message_id", out var idEl) ? idEl.GetString() : null;
    }

    // ------------------------------------------------------------------
    // Cleanup
    // ------------------------------------------------------------------

    private async Task CleanupAsync()
    {
        // Every teardown step swallows its own error, so the reset of signalling and buffers at
        // the end always runs; transcription stops before the microphone it reads from is closed.
        try { await _stt.StopAsync().ConfigureAwait(false); } catch { /* ignore */ }

        if (_micSource is not null)
        {
            try { await _micSource.CloseAudio().ConfigureAwait(false); } catch { /* ignore */ }
            _micSource = null;
        }
        if (_speakerSink is not null)
        {
            try { await _speakerSink.CloseAudioSink().ConfigureAwait(false); } catch { /* ignore */ }
            _speakerSink = null;
        }
        if (_pc is not null)
        {
            try { _pc.close(); } catch { /* ignore */ }
            _pc = null;
        }
        if (_signaling is not null)
        {
            // Unsubscribing stops later frames on that room from reaching this call; the Listen
            // subscription on _listening stays in place for the next invite.
            _signaling.CallSignalReceived -= OnRemoteCallSignal;
        }
        _signaling = null;
        // The buffers are truncated rather than disposed, so the same streams serve the next call.
        _recordingBuffer.SetLength(0);
        _localCaptureBuffer.SetLength(0);
        _allChunks.Clear();
        _turnServers.Clear();
    }

    private void SetState(VoiceCallState state)
    {
        // Repeated states raise nothing; setting Connecting twice raises CallStateChanged once.
        if (State == state)
        {
            return;
        }
        State = state;
        CallStateChanged?.Invoke(this, state);
    }

    private static void EnsureFFmpegInitialised()
    {
        // Only the first caller across all threads and instances runs the initialisation; later
        // calls do nothing.
        if (Interlocked.CompareExchange(ref _ffmpegInitialised, 1, 0) == 0)
        {
            FFmpegInit.Initialise(FfmpegLogLevelEnum.AV_LOG_WARNING);
        }
    }

    /// <summary>
    /// Builds an install-bearer-authenticated request against the worker. Voice
    /// REST uses the install bootstrap credentials rather than an Entra bearer,
    /// keeping the two auth surfaces independent.
    /// </summary>
    private async Task<HttpRequestMessage> BuildRequestAsync(HttpMethod method, string path, CancellationToken ct)
    {
        if (_store is null || _installId is null)
        {
            throw new InvalidOperationException(
                "Voice call REST requires install bootstrap (operator-side voice service has no install bearer).");
        }
        // The base URL is trimmed and given one trailing slash, so a base ending in /api resolves
        // v1/chat/... under /api/ instead of replacing its last segment.
        var uri = new Uri(new Uri(_options.RegistrationBaseUrl.TrimEnd('/') + "/"), path);
        var req = new HttpRequestMessage(method, uri);
        // The secret is read from the store on every request, and a missing secret throws, just as
        // a missing store does.
        var secret = await _store.ReadSecretAsync(ct).ConfigureAwait(false)
                     ?? throw new InvalidOperationException("Voice call REST requires install bootstrap.");
        req.Headers.Add("X-Install-Id", _installId.CombinedId);
        // The install id and the Base64 form of the secret bytes travel as custom headers on each
        // request.
        req.Headers.Add("X-Install-Secret", Convert.ToBase64String(secret));
        return req;
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Both handlers are detached before cleanup, so no new invite or transcript chunk starts
        // work during teardown.
        _stt.ChunkProduced -= OnLocalTranscriptChunk;
        if (_listening is not null) _listening.CallSignalReceived -= OnListenedSignal;
        await CleanupAsync().ConfigureAwait(false);
        // The buffers are disposed only after CleanupAsync has finished using them.
        _recordingBuffer.Dispose();
        _localCaptureBuffer.Dispose();
    }
}
