namespace GalteVex.V2.Home.ViewModels;

/// <summary>Supplies one card of app-specific steps to a Home checklist.</summary>
public interface IAppChecklistProvider
{
    string Title { get; }

    IReadOnlyList<AppChecklistStep> BuildSteps();
}
