namespace GalteVex.V2.Core.Engine;

/// <summary>
/// Data-residency gate for where inference may run.
/// </summary>
public interface IResidencyEnforcer
{
    /// <summary>Throws when <paramref name="key"/> may not run in <paramref name="region"/> (null: unknown, "local": this machine).</summary>
    void Ensure(ModelKey key, string? region);
}
