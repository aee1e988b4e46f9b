namespace GalteVex.V2.Core.Engine;

/// <summary>
/// Whether a service can run a model right now; <see cref="Message"/> says why not.
/// </summary>
public sealed record EnginePrerequisiteSummary(bool IsSatisfied, string? Message = null)
{
    public static EnginePrerequisiteSummary Ok() => new(true);
    public static EnginePrerequisiteSummary NotImplemented(string message) => new(false, message);
}
