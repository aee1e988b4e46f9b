namespace GalteVex.V2.Chat.Voice.Services;

/// <summary>
/// The phases of one voice call, from Idle through Ending.
/// </summary>
public enum VoiceCallState
{
    Idle,
    Ringing,
    IncomingRinging,
    Connecting,
    InCall,
    Ending,
}
