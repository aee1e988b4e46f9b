namespace GalteVex.V2.BackgroundWork;

public enum WorkPriority
{
    Low,
    Normal,
    High
}
