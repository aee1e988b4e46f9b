/*
 * Backs the in-call screen. It mirrors the voice service's call state, runs a once-a-second
 * duration clock while InCall, and keeps a rolling window of the most recent caption chunks. On
 * CallEnded it clears the clock, captions, speaker and mute flag. Each service event is posted to
 * the UI thread before bound properties or the timer change. Dispose stops the clock and detaches
 * all three handlers.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteVex.V2.Chat.Voice.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalteVex.V2.Chat.Voice.ViewModels;

public partial class VoiceCallViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// When a 13th chunk arrives, the oldest one is removed.
    /// </summary>
    private const int CaptionWindowSize = 12;

    private readonly IVoiceCallService _voice;
    private readonly ILogger<VoiceCallViewModel> _log;
    private readonly DispatcherTimer _tick;
    /// <summary>
    /// Set on each transition into InCall; UpdateDuration measures elapsed time from it.
    /// </summary>
    private DateTimeOffset _startedUtc;
    private bool _disposed;

    [ObservableProperty]
    private VoiceCallState _state = VoiceCallState.Idle;

    [ObservableProperty]
    private string _callDuration = "00:00";

    [ObservableProperty]
    private string? _remoteSpeaker;

    [ObservableProperty]
    private bool _isMuted;

    [ObservableProperty]
    private bool _recordingNoticeVisible;

    public ObservableCollection<TranscriptChunk> Captions { get; } = new();

    public VoiceCallViewModel(IVoiceCallService voice, ILogger<VoiceCallViewModel>? log = null)
    {
        _voice = voice;
        _log = log ?? NullLogger<VoiceCallViewModel>.Instance;
        // A screen made for a call already under way (an accepted one) starts from the call's state.
        State = voice.State;

        _tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _tick.Tick += (_, _) => UpdateDuration();

        _voice.CallStateChanged += OnCallStateChanged;
        _voice.LiveTranscriptChunk += OnLiveTranscriptChunk;
        _voice.CallEnded += OnCallEnded;
    }

    /// <summary>
    /// This is read from the service rather than from State, so a change notification is raised by
    /// hand when the state changes.
    /// </summary>
    public bool IsActive => _voice.State != VoiceCallState.Idle;

    [RelayCommand]
    private void ToggleMute()
    {
        IsMuted = !IsMuted;
        _voice.SetMuted(IsMuted);
    }

    [RelayCommand]
    private async Task EndCallAsync()
    {
        // Failures are only logged; the screen resets through the service's state and CallEnded
        // events, not through this command.
        try { await _voice.EndCurrentAsync("normal"); }
        catch (Exception ex) { _log.LogWarning(ex, "End call failed"); }
    }

    private void OnCallStateChanged(object? sender, VoiceCallState state)
    {
        Dispatcher.UIThread.Post(() =>
        {
            State = state;
            OnPropertyChanged(nameof(IsActive));
            if (state == VoiceCallState.InCall)
            {
                // Every entry into InCall restarts the clock from zero.
                _startedUtc = DateTimeOffset.UtcNow;
                _tick.Start();
                // When there is no current call, the notice is hidden.
                RecordingNoticeVisible = _voice.CurrentCall?.RecordingConsentRequired ?? false;
            }
            else if (state == VoiceCallState.Idle || state == VoiceCallState.Ending)
            {
                // States other than InCall, Idle and Ending leave the clock as it is.
                _tick.Stop();
            }
        });
    }

    private void OnLiveTranscriptChunk(object? sender, TranscriptChunk chunk)
    {
        Dispatcher.UIThread.Post(() =>
        {
            Captions.Add(chunk);
            // A loop rather than a single removal keeps the window bounded even if the collection
            // was larger.
            while (Captions.Count > CaptionWindowSize)
                Captions.RemoveAt(0);
        });
    }

    private void OnCallEnded(object? sender, CallEndedInfo info)
    {
        Dispatcher.UIThread.Post(() =>
        {
            _tick.Stop();
            // State is not reset here; it follows the CallStateChanged event.
            CallDuration = "00:00";
            Captions.Clear();
            RemoteSpeaker = null;
            IsMuted = false;
        });
    }

    private void UpdateDuration()
    {
        var elapsed = DateTimeOffset.UtcNow - _startedUtc;
        // Under an hour, the display is minutes and seconds: 75 s shows "01:15". From an hour on,
        // hours are added: 1 h 2 min 5 s shows "1:02:05".
        CallDuration = elapsed.TotalHours >= 1
            ? elapsed.ToString(@"h\:mm\:ss")
            : elapsed.ToString(@"mm\:ss");
    }

    public void Dispose()
    {
        // Makes Dispose idempotent, so the handlers are detached only once.
        if (_disposed) return;
        _disposed = true;
        _tick.Stop();
        _voice.CallStateChanged -= OnCallStateChanged;
        _voice.LiveTranscriptChunk -= OnLiveTranscriptChunk;
        _voice.CallEnded -= OnCallEnded;
    }
}
