namespace GalteVex.V2.Core.Storage
{
    /// <summary>
    /// Pending relocation intent of the storage root from one location to another,
    /// together with its current <see cref="Phase"/>.
    /// </summary>
    public sealed record PendingRelocation(
        string FromRoot,
        string ToRoot,
        RelocationPhase Phase);
}
