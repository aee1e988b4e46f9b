using System;

namespace CalriLio.Abstractions;

/// <summary>
/// Scoped switch that tells whether the AI is currently allowed to invoke
/// automation actions. <see cref="Changed"/> fires whenever the state flips.
///
/// Default state: disabled.
/// </summary>
public interface IAppUseAutomationScope
{
    bool Enabled { get; }
    event EventHandler? Changed;
    void Enable();
    void Disable();
}

public sealed class AppUseAutomationScope : IAppUseAutomationScope
{
    private bool _enabled;
    public bool Enabled => _enabled;
    public event EventHandler? Changed;

    public void Enable() => Set(true);
    public void Disable() => Set(false);

    private void Set(bool value)
    {
        // Setting the current value again is a no-op, so Changed fires only on a real flip.
        if (_enabled == value) return;
        _enabled = value;
        // Handlers run synchronously on the caller's thread after the new state is already
        // visible.
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
