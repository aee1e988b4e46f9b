using System.Collections.Generic;

namespace GalteVex.V2.Capabilities;

/// <summary>
/// Context associated with (and input for) a <see cref="CapabilityRegistration"/>.
///
/// <para>The fixed fields carry the cross-capability conventions; free-form
/// per-behavior facts go in <see cref="Parameters"/>.</para>
/// </summary>
public sealed record SuiteEvent
{
    /// <summary>The stable identifier of the event.</summary>
    public required string EventId { get; init; }

    /// <summary>
    /// Free-form, per-behavior facts about the event. A key is a stable (non-display)
    /// identifier; each value is a culture-neutral string, and is <c>null</c> when the
    /// fact was absent from the trigger.
    /// </summary>
    public IReadOnlyDictionary<string, string?> Parameters { get; init; }
        = new Dictionary<string, string?>(System.StringComparer.Ordinal);

    /// <summary>
    /// The display name of the capability that produced the event, when known.
    /// </summary>
    public string? SourceApp { get; init; }

    /// <summary>
    /// A short, human-readable label suitable for a notification title or a log line.
    /// </summary>
    public string? Title { get; init; }

    /// <summary>The moment the event occurred, recorded in UTC. Defaults to the
    /// time the event was constructed.</summary>
    public System.DateTimeOffset OccurredUtc { get; init; }
        = System.DateTimeOffset.UtcNow;

    /// <summary>
    /// Returns the value of the named parameter, or <c>null</c> when it is not present.
    /// </summary>
    public string? Param(string name) =>
        Parameters.TryGetValue(name, out var value) ? value : null;
}
