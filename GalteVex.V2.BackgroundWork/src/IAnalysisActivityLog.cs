namespace GalteVex.V2.BackgroundWork;

/// <summary>Recent background analysis results, newest first.</summary>
public interface IAnalysisActivityLog
{
    IReadOnlyList<AnalysisActivityEntry> Recent { get; }

    void Clear();

    event EventHandler? Changed;
}
