namespace CalriLio.Abstractions.Hub;

/// <summary>History of all tool invocations reaching the hub (ADR-0021).</summary>
public interface IHubHistorySink
{
    /// <summary>Records a hub tap event.</summary>
    void Record(HubTapEvent ev);
}
