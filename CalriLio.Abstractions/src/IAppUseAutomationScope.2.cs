namespace CalriLio.Abstractions;

/// <summary>Master automation switch for a consumer app. Default Disabled.</summary>
public interface IAppUseAutomationScope
{
    /// <summary>Whether automation is enabled.</summary>
    bool Enabled { get; }
    /// <summary>Enables automation.</summary>
    void Enable();
    /// <summary>Disables automation.</summary>
    void Disable();
    /// <summary>Raised when the enabled state changes.</summary>
    event EventHandler? Changed;
}
