namespace CalriLio.Abstractions.Hub;

/// <summary>The hub's registry of that hub's OWN connected instances (scoped per hub, ADR-0018), event-driven via <see cref="Changed"/>.</summary>
public interface IAppInstanceRegistry
{
    /// <summary>Registered instances.</summary>
    IReadOnlyList<AppInstanceRegistration> Instances { get; }
    /// <summary>Gets an instance by id.</summary>
    AppInstanceRegistration? Get(string instanceId);
    /// <summary>Registers or replaces an instance.</summary>
    void Register(AppInstanceRegistration registration);
    /// <summary>Deregisters an instance.</summary>
    bool Deregister(string instanceId);
    /// <summary>Raised when registrations change.</summary>
    event EventHandler? Changed;
}
