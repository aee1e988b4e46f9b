namespace GalteVex.V2.Core.Engine;

/// <summary>
/// A backend's answer to whether it can run a model right now. <see cref="NeedsCredential"/>
/// marks a refusal the user can fix by configuring the provider.
/// </summary>
public sealed record EnginePrerequisiteCheck(bool IsSatisfied, string? Message = null, bool NeedsCredential = false)
{
    public static EnginePrerequisiteCheck Ok() => new(true);
    public static EnginePrerequisiteCheck NotImplemented(string message) => new(false, message);
    public static EnginePrerequisiteCheck MissingCredential(string message) => new(false, message, true);
}
