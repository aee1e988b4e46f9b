using GalteVex.V2.Classification;
using GalteVex.V2.VirtualFolders;

namespace GalteVex.V2.Library
{
    /// <summary>
    /// Votes for an item's aspects from the classifications of the other items in the same
    /// virtual folders. Each neighbour contributes a per-item weight, boosted when its value
    /// was asserted by the user.
    /// </summary>
    public sealed class FolderNeighborProvider : IClassificationNeighborProvider
    {
        private static readonly StringComparer Cmp = StringComparer.OrdinalIgnoreCase;

        private readonly IVirtualFolderStore _folders;
        private readonly IClassificationStore _store;
        private readonly double _perItem;
        private readonly double _userBoost;

        public FolderNeighborProvider(
            IVirtualFolderStore folders, IClassificationStore store,
            double perItem = 1.0, double userBoost = 0.5)
        {
            _folders = folders;
            _store = store;
            _perItem = perItem;
            _userBoost = userBoost;
        }

        public async Task<IReadOnlyList<NeighborVote>> VoteAsync(SuggestionContext ctx, CancellationToken ct = default)
        {
            if (ctx.FolderIds is null || ctx.FolderIds.Count == 0) return Array.Empty<NeighborVote>();

            var seen = new HashSet<string>(Cmp);
            var tally = new Dictionary<string, Dictionary<string, double>>(Cmp);
            foreach (var folderId in ctx.FolderIds)
            {
                ct.ThrowIfCancellationRequested();

                // One unreadable folder must not void the other folders' votes — swallow the
                // read failure, same discipline as the classification of each member below.
                IReadOnlyList<string> members;
                try { members = await _folders.ListItemsAsync(folderId, ct).ConfigureAwait(false); }
                catch { continue; }

                foreach (var other in members)
                {
                    if (string.Equals(other, ctx.ItemId, StringComparison.OrdinalIgnoreCase)) continue;
                    // A member found in several of the item's folders votes only once.
                    if (!seen.Add(other)) continue;

                    // Not classified yet is the common case, not an error — one member's
                    // failed read must not void every other folder member's vote.
                    DocumentClassification? doc = null;
                    try { doc = await _store.GetAsync(other, ct).ConfigureAwait(false); }
                    catch { }
                    if (doc is null) continue;

                    foreach (var av in doc.Aspects)
                    {
                        // With the defaults, a user-asserted value weighs 1.5 and any other 1.0.
                        var weight = _perItem + (av.IsUserAsserted ? _userBoost : 0);
                        if (!tally.TryGetValue(av.AspectId, out var byId))
                            tally[av.AspectId] = byId = new Dictionary<string, double>(Cmp);
                        foreach (var id in av.Values)
                        {
                            if (string.IsNullOrWhiteSpace(id)) continue;
                            // Votes add up across neighbours: two plain neighbours and one
                            // user-asserted neighbour give 1.0 + 1.0 + 1.5 = 3.5.
                            byId[id] = byId.TryGetValue(id, out var s) ? s + weight : weight;
                        }
                    }
                }
            }

            // One vote per aspect and value pair; order follows dictionary enumeration and is not
            // ranked.
            return tally.SelectMany(a => a.Value.Select(kv =>
                    new NeighborVote(a.Key, kv.Key, kv.Value, SuggestionSource.FolderNeighbors))).ToList();
        }
    }
}
