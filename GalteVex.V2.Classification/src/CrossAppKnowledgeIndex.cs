using GalteVex.V2.Core.Storage;

namespace GalteVex.V2.Classification;

/// <summary>
/// Read-only aggregation over every app's classifications under
/// <c>UserDataCorpus/</c>. The filesystem is the store: app folders are listed,
/// classification records are read from each app's
/// <c>classifications</c> subfolder, and each record is projected into a
/// <see cref="CrossAppKnowledgeItem"/>.
///
/// <para>
/// Privacy is centralized behind <see cref="IKnowledgeParticipationPolicy"/>:
/// per-app participation gates what is shared at all, and each item's
/// exposure decides how it is projected; private items are skipped.
/// </para>
/// </summary>
public sealed class CrossAppKnowledgeIndex : ICrossAppKnowledgeIndex
{
    private const string ClassificationsFolder = "classifications";

    private readonly ISharedStorage _storage;
    private readonly IKnowledgeParticipationPolicy _policy;

    public CrossAppKnowledgeIndex(ISharedStorage storage,
        IKnowledgeParticipationPolicy? policy = null)
    {
        _storage = storage;
        _policy = policy ?? new DefaultKnowledgeParticipationPolicy();
    }

    /// <summary>
    /// Path.Combine with a single argument returns the corpus root unchanged.
    /// </summary>
    private string Root => Path.Combine(_storage.UserDataCorpus);

    private bool Participates(string appFolder) => _policy.MayShareCrossApp(appFolder);

    private CrossAppExposure Exposure(string app, DocumentClassification dc)
        => _policy.ClassifyItem(app, dc);

    public async Task<IReadOnlyList<CrossAppKnowledgeItem>> ListAsync(
        CancellationToken ct = default)
    {
        var items = new List<CrossAppKnowledgeItem>();
        if (!Directory.Exists(Root)) return items;

        foreach (string appDir in Directory.EnumerateDirectories(Root))
        {
            string app = Path.GetFileName(appDir);
            // Non-participating apps are skipped before any of their files are read.
            if (!Participates(app)) continue;
            string cls = Path.Combine(appDir, ClassificationsFolder);
            if (!Directory.Exists(cls)) continue;

            foreach (string file in Directory.EnumerateFiles(cls, "*.stud"))
            {
                ct.ThrowIfCancellationRequested();
                // Unreadable records come back null and are skipped; cancellation is checked per
                // file.
                var dc = await FileClassificationStore.ReadAsync(file, ct).ConfigureAwait(false);
                if (dc is null) continue;
                var exposure = Exposure(app, dc);
                // Items not shared (None) are never returned; other exposures decide how Project shapes the
                // item.
                if (exposure != CrossAppExposure.None)
                    items.Add(CrossAppKnowledgeItem.Project(app, dc, exposure));
            }
        }
        return items;
    }

    public async Task<CrossAppKnowledgeItem?> GetAsync(string documentId,
        CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(documentId) || !Directory.Exists(Root)) return null;
        // Looks up the record by its file name in each participating app and returns the first
        // non-private match whose stored id equals the requested id case-insensitively.

        foreach (string appDir in Directory.EnumerateDirectories(Root))
        {
            ct.ThrowIfCancellationRequested();
            string app = Path.GetFileName(appDir);
            if (!Participates(app)) continue;
            string file = await FileClassificationStore.PathForAsync(Path.Combine(appDir, ClassificationsFolder), documentId, ct).ConfigureAwait(false);
            if (!File.Exists(file)) continue;

            var dc = await FileClassificationStore.ReadAsync(file, ct).ConfigureAwait(false);
            if (dc is not null && string.Equals(dc.DocumentId, documentId, StringComparison.OrdinalIgnoreCase))
            {
                var exposure = Exposure(app, dc);
                if (exposure != CrossAppExposure.None)
                    return CrossAppKnowledgeItem.Project(app, dc, exposure);
            }
        }
        return null;
    }

    public async Task<IReadOnlyList<CrossAppKnowledgeItem>> FindByAspectAsync(
        string aspectId, string value, CancellationToken ct = default)
    {
        // Reads every shared record on each call, then filters; policy and exposure already apply
        // through ListAsync.
        var all = await ListAsync(ct).ConfigureAwait(false);
        return all.Where(i =>
        {
            var a = i[aspectId];
            // Values match case-insensitively; an item without the aspect is excluded.
            return a is not null && a.Values.Any(v => string.Equals(v, value, StringComparison.OrdinalIgnoreCase));
        }).ToList();
    }
}
