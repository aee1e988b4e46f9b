namespace GalteVex.V2.Classification;

/// <summary>
/// Default cross-app-sharing policy: every app contributes except the explicit <see cref="DefaultExcluded"/>
/// set. Items of a participating app are exposed according to
/// <see cref="KnowledgeExposure.ForParticipatingItem"/>.
/// </summary>
public sealed class DefaultKnowledgeParticipationPolicy : IKnowledgeParticipationPolicy
{
    /// <summary>
    /// A null list falls back to DefaultExcluded, but an empty list excludes no app at all.
    /// </summary>
    public DefaultKnowledgeParticipationPolicy(
        IEnumerable<string>? excludedAppFolders = null)
    {
        // App folder names match case-insensitively, so "AIBlog" is excluded just like "aiblog".
        _excluded = new HashSet<string>(excludedAppFolders ?? DefaultExcluded, StringComparer.OrdinalIgnoreCase);
    }

    private readonly HashSet<string> _excluded;

    /// <summary>Apps that do not share cross-app by default.</summary>
    public static readonly IReadOnlyList<string> DefaultExcluded = new[] { "aiblog" };

    /// <summary>
    /// Any folder not in the excluded set participates, including one never seen before.
    /// </summary>
    public bool MayShareCrossApp(string appFolder) => !_excluded.Contains(appFolder);

    public CrossAppExposure ClassifyItem(string appFolder, DocumentClassification classification) =>
        MayShareCrossApp(appFolder)
            ? KnowledgeExposure.ForParticipatingItem(classification)
            : CrossAppExposure.None;
}
