/*
 * Shows an incoming-call prompt when the voice service raises IncomingCall. It hides the prompt
 * again on accept, on decline, after 30 seconds of ringing, or when the call state moves away from
 * IncomingRinging. Service event handlers post their work to the UI thread before touching bound
 * properties or the timer. Dispose stops the timer and detaches both handlers.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteVex.V2.Chat.Voice.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalteVex.V2.Chat.Voice.ViewModels;

public partial class IncomingCallViewModel : ObservableObject, IDisposable
{
    private readonly IVoiceCallService _voice;
    private readonly ILogger<IncomingCallViewModel> _log;
    private readonly DispatcherTimer _ringTimer;
    private bool _disposed;

    [ObservableProperty]
    private bool _isVisible;

    [ObservableProperty]
    private string _callerLabel = "";

    [ObservableProperty]
    private bool _recordingConsentRequired;

    private static readonly TimeSpan RingTimeout = TimeSpan.FromSeconds(30);

    public IncomingCallViewModel(IVoiceCallService voice, ILogger<IncomingCallViewModel>? log = null)
    {
        _voice = voice;
        _log = log ?? NullLogger<IncomingCallViewModel>.Instance;

        _voice.IncomingCall += OnIncomingCall;
        _voice.CallStateChanged += OnCallStateChanged;

        // A DispatcherTimer raises Tick on the UI thread, so the handler may read IsVisible
        // directly.
        _ringTimer = new DispatcherTimer { Interval = RingTimeout };
        _ringTimer.Tick += async (_, _) =>
        {
            // Stopping first makes the timer one-shot; otherwise it would fire again every 30
            // seconds.
            _ringTimer.Stop();
            // If the prompt was already hidden by accept, decline or a state change, no timeout
            // decline is sent.
            if (IsVisible)
            {
                try { await _voice.DeclineIncomingAsync("timeout"); }
                catch (Exception ex) { _log.LogDebug(ex, "Ring timeout decline failed"); }
            }
        };
    }

    [RelayCommand]
    private async Task AcceptAsync()
    {
        _ringTimer.Stop();
        // Hiding before the await means a ring tick during the accept sees IsVisible false and
        // sends no decline.
        IsVisible = false;
        try { await _voice.AcceptIncomingAsync(); }
        catch (Exception ex) { _log.LogWarning(ex, "Accept incoming call failed"); }
    }

    [RelayCommand]
    private async Task DeclineAsync()
    {
        _ringTimer.Stop();
        IsVisible = false;
        try { await _voice.DeclineIncomingAsync("declined"); }
        catch (Exception ex) { _log.LogWarning(ex, "Decline incoming call failed"); }
    }

    private void OnIncomingCall(object? sender, IncomingCallEvent ev)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Only the role "operator" gets the special label; any other role, including null,
            // shows "User".
            CallerLabel = ev.CallerRole == "operator" ? "TordeTia" : "User";
            RecordingConsentRequired = ev.RecordingConsentRequired;
            IsVisible = true;
            // Stop then Start restarts the full 30 seconds when another incoming call arrives
            // while one is ringing.
            _ringTimer.Stop();
            _ringTimer.Start();
        });
    }

    private void OnCallStateChanged(object? sender, VoiceCallState state)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (state != VoiceCallState.IncomingRinging)
            {
                IsVisible = false;
                _ringTimer.Stop();
            }
        });
    }

    public void Dispose()
    {
        // Repeated calls are no-ops, so handlers are detached only once.
        if (_disposed) return;
        _disposed = true;
        _ringTimer.Stop();
        _voice.IncomingCall -= OnIncomingCall;
        _voice.CallStateChanged -= OnCallStateChanged;
    }
}
