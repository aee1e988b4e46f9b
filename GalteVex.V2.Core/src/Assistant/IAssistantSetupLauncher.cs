namespace GalteVex.V2.Core.Assistant;

/// <summary>
/// Opens the assistant character setup and tells whether a character is installed.
/// </summary>
public interface IAssistantSetupLauncher
{
    bool IsSetUp { get; }

    /// <summary>Raised when the setup closes; read <see cref="IsSetUp"/> again.</summary>
    event EventHandler? Changed;

    void OpenSetup();
}
