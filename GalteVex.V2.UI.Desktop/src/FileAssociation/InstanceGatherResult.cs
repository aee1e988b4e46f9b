using System.Collections.Generic;

namespace GalteVex.V2.UI.Desktop.FileAssociation;

/// <summary>
/// Result of gathering pending file paths from the owner instance.
/// <para>
/// Outcome truth table:
/// <list type="bullet">
///   <item><see cref="InstanceGatherOutcome.Consumed"/> — the owner instance took the files; <see cref="Paths"/> is the gathered batch.</item>
///   <item><see cref="InstanceGatherOutcome.ConnectFailed"/> — the pipe was never reachable; <see cref="Paths"/> is empty.</item>
///   <item><see cref="InstanceGatherOutcome.Failed"/> — a failure after connecting; <see cref="Paths"/> is empty.</item>
/// </list>
/// </para>
/// </summary>
/// <param name="Outcome">Consumed/ConnectFailed/Failed per the truth table.</param>
/// <param name="Paths">Absolute file paths gathered from the owner instance; empty when not Consumed.</param>
public sealed record InstanceGatherResult(
    InstanceGatherOutcome Outcome,
    IReadOnlyList<string> Paths)
{
    /// <summary>
    /// Preset for the "pipe was never reachable" outcome — Outcome=ConnectFailed with empty Paths.
    /// </summary>
    public static readonly InstanceGatherResult ConnectFailed = new(InstanceGatherOutcome.ConnectFailed, []);

    /// <summary>
    /// Preset for the post-connect failure outcome — Outcome=Failed with empty Paths.
    /// </summary>
    public static readonly InstanceGatherResult Failed = new(InstanceGatherOutcome.Failed, []);
}
