namespace GalteVex.V2.BackgroundWork;

public enum WorkItemState
{
    Queued,
    Running,
    Completed,
    Failed,
    Cancelled
}
