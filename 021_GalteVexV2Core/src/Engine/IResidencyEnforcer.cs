namespace GalteVex.V2.Core.Engine;

/// <summary>
/// Data-residency gate for where inference may run.
/// </summary>
public interface IResidencyEnforcer
{
}
