namespace GalteVex.V2.Home.ViewModels;

/// <summary>One checklist step: its texts, a live completion check and the action that does it.</summary>
public sealed class AppChecklistStep
{
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public Func<bool> IsComplete { get; init; } = static () => false;
    public Action Invoke { get; init; } = static () => { };
}
