namespace GalteVex.V2.Core.Licensing;

/// <summary>
/// Supplies the root server's plan in force.
/// </summary>
public interface IServerPlanProvider
{
    ServerPlan Current { get; }
}
