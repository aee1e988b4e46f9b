namespace GalteVex.V2.UI.Desktop.FileAssociation;

/// <summary>
/// Per-feature file-association launch wiring. Each feature with a file-
/// association hook provides one implementation that opens files with
/// the extensions it handles.
/// </summary>
public interface ILaunchFileOpener
{
    /// <summary>
    /// File extensions the opener handles.
    /// </summary>
    IReadOnlyList<string> Extensions { get; }

    /// <summary>
    /// Page key to navigate to.
    /// </summary>
    string PageKey { get; }

    /// <summary>
    /// Opens one file passed at launch whose extension is in Extensions; the page named by PageKey
    /// shows the result. The token lets a caller stop a slow open.
    /// </summary>
    Task OpenAsync(string filePath, CancellationToken ct = default);
}
