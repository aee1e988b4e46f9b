namespace GalteVex.V2.Core.Licensing;

/// <summary>
/// Supplies the gateway plan in force.
/// </summary>
public interface IGatewayPlanProvider
{
    GatewayPlan Current { get; }
}
