namespace GalteVex.V2.Capabilities;

/// <param name="ReasonKey">L10n key for the human message; the App localizes.</param>
public sealed record CapabilityAvailability(bool Available, string? ReasonKey = null)
{
    /// <summary>
    /// One shared instance; being an immutable record, it can be handed out freely.
    /// </summary>
    public static readonly CapabilityAvailability Ok = new(true);
    public static CapabilityAvailability No(string reasonKey) => new(false, reasonKey);
}
