using GalteVex.V2.Classification;
using GalteVex.V2.Retrieval;
using GalteVex.V2.VirtualFolders;

namespace GalteVex.V2.Library
{
    /// <summary>
    /// The per-canonical <see cref="RankingSignals"/> a ranker folds into its relevance score,
    /// read off the folder store + item registry + classification store.
    /// <para>
    /// It indexes by the document's <em>durable identity</em>: every alias resolves to the same
    /// facts, which is the whole point.
    /// </para>
    /// </summary>
    public sealed class FacetIndex
    {
        /// <summary>
        /// Keyed case-insensitively by every alias; a key missing here reads as default signals.
        /// </summary>
        private readonly IReadOnlyDictionary<string, RankingSignals> _byId;

        private FacetIndex(IReadOnlyDictionary<string, RankingSignals> byId) => _byId = byId;

        /// <summary>The signals for a canonical key, or neutral signals for one we know nothing about.</summary>
        public RankingSignals SignalsFor(string canonicalId)
            => canonicalId is { Length: > 0 } && _byId.TryGetValue(canonicalId, out var s) ? s : default;

        /// <summary>Assemble the index as of <paramref name="utcNow"/> (the caller's query-time instant).</summary>
        public static async Task<FacetIndex> BuildAsync(
            ILibraryItemRegistry registry,
            IVirtualFolderStore folders,
            IClassificationStore classifications,
            string appId,
            DateTimeOffset utcNow,
            CancellationToken ct = default)
        {
            var pinned = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            var ageDays = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var aliasesOf = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);

            foreach (var entry in await registry.ListAsync(ct).ConfigureAwait(false))
            {
                // Pinned means a pin exists for this appId; the rank stored with it is not used
                // here, so rank order never reaches the signals.
                var isPinned = entry.Pins.ContainsKey(appId);
                // Clamped at zero so a creation time later than utcNow (clock skew) never yields a
                // negative age; 36 hours before utcNow gives 1.5.
                var age = Math.Max(0d, (utcNow - entry.CreatedUtc).TotalDays);
                // The durable id maps to the alias list too, so a folder member held by durable id
                // finds its item; an alias of the same spelling (set below or by another entry) wins.
                aliasesOf.TryAdd(entry.DurableId, entry.CanonicalDocIds);
                foreach (var alias in entry.CanonicalDocIds)
                {
                    if (string.IsNullOrEmpty(alias)) continue;
                    pinned[alias] = isPinned;
                    ageDays[alias] = age;
                    // Every alias maps to the full alias list, so CarryFacts and the folder pass
                    // below can spread a fact from any one alias to all of them.
                    aliasesOf[alias] = entry.CanonicalDocIds;                 // the item's whole identity
                }
            }

            // Writes the value under every alias of the identity the given alias belongs to; an
            // alias unknown to the registry keeps the value under itself alone.
            static void CarryFacts<T>(
                string alias,
                Dictionary<string, T> own,
                Dictionary<string, IReadOnlyList<string>> aliasesOf,
                T value)
            {
                if (aliasesOf.TryGetValue(alias, out var identity))
                {
                    foreach (var a in identity)
                        if (!string.IsNullOrEmpty(a)) own[a] = value;
                }
                else own[alias] = value;
            }

            // The folder store keys members by their durable identity; this index is keyed by
            // canonical aliases. Map each member back to the alias set it belongs to.
            var inFolder = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var folder in await folders.ListFoldersAsync(ct).ConfigureAwait(false))
            {
                foreach (var member in await folders.ListItemsAsync(folder.Id, ct).ConfigureAwait(false))
                {
                    if (string.IsNullOrEmpty(member)) continue;
                    // A member found in the registry marks every alias of its item, so SignalsFor
                    // answers the same for whichever alias a caller holds.
                    if (aliasesOf.TryGetValue(member, out var aliases))
                    {
                        foreach (var alias in aliases)
                            if (!string.IsNullOrEmpty(alias)) inFolder.Add(alias);
                    }
                    else
                    {
                        inFolder.Add(member);                                 // not in the registry: its own identity
                    }
                }
            }

            var confirmed = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var doc in await classifications.ListAsync(ct).ConfigureAwait(false))
            {
                // Only confirmed or user-added aspects count as facts; a document with none is
                // skipped and keeps ConfirmedAspectCount at 0.
                var facts = doc.Aspects.Count(a => a.Confirmed || a.UserAdded);
                if (facts == 0) continue;
                CarryFacts(doc.DocumentId, confirmed, aliasesOf, facts);
            }

            // Keys are the union of all three sources, so an item only in a folder or only
            // classified still gets an entry, with AgeDays null.
            var keys = new HashSet<string>(pinned.Keys, StringComparer.OrdinalIgnoreCase);
            keys.UnionWith(inFolder);
            keys.UnionWith(confirmed.Keys);

            var byId = new Dictionary<string, RankingSignals>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in keys)
                byId[key] = new RankingSignals(
                    Pinned: pinned.TryGetValue(key, out var p) && p,
                    InUserFolder: inFolder.Contains(key),
                    ConfirmedAspectCount: confirmed.TryGetValue(key, out var f) ? f : 0,
                    AgeDays: ageDays.TryGetValue(key, out var d) ? d : (double?)null);

            return new FacetIndex(byId);
        }
    }
}
