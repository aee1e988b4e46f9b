namespace GalteVex.V2.Classification;

/// <summary>
/// Read-only, narrow contract deciding whether and how an app's classifications
/// may be shared with other apps.
/// </summary>
public interface IKnowledgeParticipationPolicy
{
    /// <summary>Cheap gate check — whether the given app shares cross-app at all.</summary>
    bool MayShareCrossApp(string appFolder);

    /// <summary>How a specific item's classification should be exposed to other apps.</summary>
    CrossAppExposure ClassifyItem(string appFolder, DocumentClassification classification);
}
