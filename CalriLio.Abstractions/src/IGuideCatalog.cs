namespace CalriLio.Abstractions;

/// <summary>Startup-wired guide source (ADR-0003: startup-wired keys).</summary>
public interface IGuideCatalog
{
    /// <summary>All registered guides.</summary>
    IReadOnlyList<Guide> Guides { get; }
    /// <summary>Tries to get a guide by id.</summary>
    bool TryGet(string id, out Guide guide);
}
