namespace GalteVex.V2.BackgroundWork;

/// <summary>
/// Immutable snapshot of a work item's state.
/// </summary>
public sealed record WorkItemSnapshot(long Id, string Label, WorkItemState State);
