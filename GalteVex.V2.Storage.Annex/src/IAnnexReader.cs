using GalteVex.V2.Core.Storage;

namespace GalteVex.V2.Storage.Annex;

/// <summary>
/// Read surface for an app's annex provenance log. Writers
/// (<see cref="IFileProvenanceRecorder"/>) live elsewhere;
/// this interface is for cross-app consumers that need to
/// surface activity feeds + per-file touching history without
/// each having to implement its own annex decryption /
/// aggregation logic.
/// </summary>
public interface IAnnexReader
{
    /// <summary>
    /// Distinct appIds detected across every annex on this
    /// device. Discovery is purely filesystem-based — every
    /// <c>annex-&lt;appId&gt;.json</c> file under
    /// <c>…/AppData/Local/GalteVex/</c> (and the same under
    /// every cloud-provider folder the consumer knows) implies
    /// the appId exists, whether or not it's still installed.
    /// </summary>
    IReadOnlyList<string> KnownAppIds();

    /// <summary>
    /// Read the full annex for one app. Returns an empty list when the
    /// annex file doesn't exist or is unreadable.
    /// </summary>
    IReadOnlyList<AnnexEntry> Read(string appId);

    /// <summary>
    /// Aggregate read across every known appId. Duplicates
    /// across appIds (same path touched by multiple apps) are
    /// preserved — each appId's view is independent, no cross-
    /// app merge.
    /// </summary>
    IReadOnlyDictionary<string, IReadOnlyList<AnnexEntry>> ReadAll();
}
