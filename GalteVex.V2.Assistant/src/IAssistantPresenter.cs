using Avalonia.Controls;

namespace GalteVex.V2.Assistant;

/// <summary>Presentation abstraction for an assistant character.</summary>
public interface IAssistantPresenter : IDisposable
{
    /// <summary>Visual element hosted by the assistant window.</summary>
    Control Visual { get; }

    /// <summary>Whether a character is currently loaded.</summary>
    bool HasCharacter { get; }

    /// <summary>Gets the animation names supported by the presenter.</summary>
    IReadOnlyCollection<string> AnimationNames => [];

    /// <summary>Loads a character into the presenter.</summary>
    void Load(AssistantCharacter character);

    /// <summary>Plays a requested gesture, falling back to idle when unavailable.</summary>
    void Play(AssistantGesture gesture);

    /// <summary>Starts presenter-owned ambient animation.</summary>
    void StartIdle();

    /// <summary>Stops presenter-owned ambient animation.</summary>
    void StopIdle();

    /// <summary>Plays speaking animation.</summary>
    void PlaySpeaking()
    {
        // Speaking defaults to the Explain gesture, which Play replaces with idle when the
        // character lacks it.
        Play(AssistantGesture.Explain);
    }

    /// <summary>Starts speaking presentation.</summary>
    void StartSpeaking()
    {
        // Implementers only need to override PlaySpeaking to change how speaking looks.
        PlaySpeaking();
    }

    /// <summary>Stops speaking presentation.</summary>
    void StopSpeaking()
    {
    }
}
