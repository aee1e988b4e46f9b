/*
 * Tests the library's rules both through direct calls and through the composed services: PII
 * scanning, BM25 search with rank fusion and NDCG, aspect suggestions, the review and merge of
 * classifications, cross-app exposure, classification keys, ranking signals, per-machine storage
 * and the indexing lock. Pure helpers are called directly. Each service test builds its own
 * provider over a new temp root with LibraryHost.Build, so no stored state carries from one test
 * to the next. Classified is the shared way to seed a classification store.
 */
using GalteVex.V2.Classification;
using GalteVex.V2.Core.Settings;
using GalteVex.V2.Library;
using GalteVex.V2.Retrieval;
using GalteVex.V2.Retrieval.Evaluation;
using GalteVex.V2.Retrieval.Fusion;
using GalteVex.V2.Retrieval.Lexical;
using GalteVex.V2.VirtualFolders;
using Microsoft.Extensions.DependencyInjection;
using static AIAcademy.Tests.Library.LibraryHost;

namespace AIAcademy.Tests.Library;

/// <summary>Rules, branches and error paths of the library parts.</summary>
public class LibraryRuleTests
{
    /// <summary>
    /// Stamps the classification with the test model and the current time, and gives each aspect
    /// exactly one value at confidence 0.9 with its own Confirmed flag; the trailing list stays
    /// empty.
    /// </summary>
    private static DocumentClassification Classified(string id, params (string Aspect, string Value, bool Confirmed)[] aspects) =>
        new(id, Model.ToString(), DateTimeOffset.UtcNow,
            aspects.Select(a => new AspectValue(a.Aspect, [a.Value], 0.9) { Confirmed = a.Confirmed }).ToList(), []);

    [Fact]
    public void The_pii_scan_keeps_luhn_valid_cards_and_one_entity_per_span()
    {
        // Two sixteen-digit numbers appear, but only the first passes the Luhn check, because the
        // second changes its last digit. So exactly one CREDIT_CARD is expected.
        var found = new PiiEntityCatalog().Scan(
            "Card 4111 1111 1111 1111; ref 4111111111111112; ssn 123-45-6789; call +44 20 7946 0958; host 10.0.0.1; mail a.b@example.org");

        // Exactly five entities, in text order, means the failing digit string adds nothing and no
        // span produces a second, overlapping entity.
        Assert.Equal(["CREDIT_CARD", "SSN", "PHONE", "IP_ADDRESS", "EMAIL"], found.Select(p => p.Type));
        // The reported text keeps its spaces, so it is the span as written rather than a
        // normalised number.
        Assert.Equal("4111 1111 1111 1111", found[0].Text);
    }

    [Fact]
    public void Bm25_ranks_by_rare_terms_and_fusion_rewards_agreement()
    {
        var bm25 = new Bm25Index();
        bm25.AddDocument("solar", ["solar panels on the roof", "the roof is new"]);
        bm25.AddDocument("roof", ["the roof leaks"]);
        // Re-adding under the id "roof" replaces that document's chunks, which is why the later
        // search for "leaks" finds nothing.
        bm25.AddDocument("roof", ["garden shed"]);

        // Only chunks that hold a query term come back, so a limit of 3 yields two hits, and the
        // chunk with the rarer word "solar" ranks first.
        Assert.Equal([("solar", 0), ("solar", 1)], bm25.Search("solar roof", 3).Select(h => (h.DocId, h.ChunkIndex)));
        Assert.Empty(bm25.Search("leaks", 3));

        // The second list is weighted 0.5, so where the two lists disagree on a and b the first
        // list's order wins, and c, ranked by the full-weight list, stays ahead of d.
        var fused = RankFusion.Fuse([new RankedList(["a", "b", "c"]), new RankedList(["b", "a", "d"], 0.5)]);
        var order = fused.OrderByDescending(kv => kv.Value).Select(kv => kv.Key).ToList();
        Assert.Equal(["a", "b", "c", "d"], order);
        var judged = new Dictionary<string, double> { ["a"] = 3, ["b"] = 1 };
        // The gains a=3 and b=1 are already in their best order, so NDCG at 3 is exactly 1.
        // Swapping them moves the larger gain down and drops the score below 1.
        Assert.Equal(1.0, SearchEvaluation.NdcgAtK(order, judged, 3), 6);
        Assert.True(SearchEvaluation.NdcgAtK(["b", "a"], judged, 3) < 1.0);
    }

    [Fact]
    public async Task Suggestions_sum_folder_neighbours_and_history_and_pre_tick_only_what_beats_the_pool()
    {
        await using var sp = Build(AppComposition.TempRoot());
        var folders = sp.GetRequiredService<IVirtualFolderStore>();
        var bills = await folders.CreateFolderAsync("Bills");
        await folders.AddItemsAsync(bills.Id, ["new", "old-1", "old-2"]);
        var store = sp.GetRequiredService<IClassificationStore>();
        await store.UpsertAsync(Classified("old-1", ("type", "Utility-Bill", false)));
        await store.UpsertAsync(Classified("old-2", ("type", "Utility-Bill", false), ("action", "Pay", false)));
        // "new" shares Bills with two items typed Utility-Bill. Pay is on one folder neighbour and
        // is also confirmed on an item outside the folder, which supplies the history signal.
        await store.UpsertAsync(Classified("elsewhere", ("action", "Pay", true)));

        var suggestions = await sp.GetRequiredService<IAspectValueSuggester>().SuggestAsync(
            new SuggestionContext("new", null, DefaultAspectCatalog.Schema, [bills.Id]));

        var type = suggestions.Single(s => s.AspectId == "type");
        var action = suggestions.Single(s => s.AspectId == "action");
        // The folder majority for type becomes the default selection, and its top-ranked source is
        // the folder neighbours.
        Assert.Equal(["Utility-Bill"], type.DefaultSelection);
        Assert.Equal(SuggestionSource.FolderNeighbors, type.Ranked[0].Source);
        // Pay's score sums its folder and history contributions; the rounded total 1.6 pins the
        // weighting.
        Assert.Equal(("Pay", 1.6), (action.Ranked[0].Value, Math.Round(action.Ranked[0].Score, 3)));
        // Nothing supports vital, so none of its values is pre-ticked.
        Assert.Empty(suggestions.Single(s => s.AspectId == "vital").DefaultSelection);
    }

    [Fact]
    public void A_rejected_value_stays_out_and_user_values_survive_reclassification()
    {
        // Finance-Tax is rejected on domain, and the user then replaces type with Insurance before
        // a fresh model result arrives.
        var c = ClassificationReview.Reject(Classified("d", ("type", "Financial", false), ("domain", "Finance-Tax", false)), "domain", "Finance-Tax");
        c = ClassificationReview.SetValues(c, "type", ["Insurance"]);
        IReadOnlyList<AspectValue> fresh = [new("type", ["Financial"], 0.8), new("domain", ["finance-tax", "Work-Career"], 0.8)];

        var merged = ClassificationMerge.Reconcile(c.Aspects, fresh, c.Rejected);

        // The fresh "finance-tax" differs from the rejected value only in case yet is still
        // dropped, so rejections match without regard to case.
        Assert.Equal(["Work-Career"], merged.Single(a => a.AspectId == "domain").Values);
        // The user-set type outlasts the model's fresh Financial.
        Assert.Equal(["Insurance"], merged.Single(a => a.AspectId == "type").Values);
    }

    [Fact]
    public async Task A_sensitive_item_shares_only_its_labels_unless_the_app_opts_into_full_exposure()
    {
        await using var sp = Build(AppComposition.TempRoot());
        await sp.GetRequiredService<IClassificationStore>().UpsertAsync(Classified("passport",
            ("type", "Identity", false), ("sensitivity", "Critical-Irreplaceable", false), ("counterparty", "Passport Office", false)));
        var knowledge = sp.GetRequiredService<ICrossAppKnowledgeIndex>();

        var labels = await knowledge.GetAsync("passport");
        // Writing "true" under the prefix plus this app id switches the same stored item to full
        // exposure without storing it again.
        await sp.GetRequiredService<IAppSettingsStore>().SetAsync(SettingsBackedKnowledgeParticipationPolicy.FullExposureKeyPrefix + AppId, "true");
        var full = await knowledge.GetAsync("passport");

        // Labels-only exposure keeps two of the three aspects; full exposure keeps all three.
        Assert.Equal((CrossAppExposure.LabelsOnly, 2), (labels!.Exposure, labels.Aspects.Count));
        Assert.Equal((CrossAppExposure.Full, 3), (full!.Exposure, full.Aspects.Count));
    }

    [Fact]
    public async Task A_personal_sensitivity_listed_second_still_shares_only_labels()
    {
        await using var sp = Build(AppComposition.TempRoot());
        // The personal sensitivity is the second of two values, so a labels-only result shows that
        // every value is checked, not just the first.
        await sp.GetRequiredService<IClassificationStore>().UpsertAsync(new DocumentClassification(
            "letter", Model.ToString(), DateTimeOffset.UtcNow,
            [new AspectValue("type", ["Identity"], 0.9),
             new AspectValue("sensitivity", ["Personal-Low", "Personal-Sensitive"], 0.9),
             new AspectValue("counterparty", ["Passport Office"], 0.9)], []));

        var item = await sp.GetRequiredService<ICrossAppKnowledgeIndex>().GetAsync("letter");

        Assert.Equal(CrossAppExposure.LabelsOnly, item!.Exposure);
    }

    [Fact]
    public async Task Two_titles_sharing_their_first_16_characters_keep_their_own_classifications()
    {
        await using var sp = Build(AppComposition.TempRoot());
        var store = sp.GetRequiredService<IClassificationStore>();
        // Both titles begin with the same sixteen characters, "Meeting notes 20". Reading one back
        // and listing two entries shows the keys do not collapse.
        await store.UpsertAsync(Classified("Meeting notes 2024 January", ("type", "Work", false)));
        await store.UpsertAsync(Classified("Meeting notes 2024 February", ("type", "Financial", false)));

        Assert.Equal(["Work"], (await store.GetAsync("Meeting notes 2024 January"))!["type"]!.Values);
        Assert.Equal(2, (await store.ListAsync()).Count);
        Assert.NotNull(await sp.GetRequiredService<ICrossAppKnowledgeIndex>().GetAsync("Meeting notes 2024 January"));
    }

    [Fact]
    public async Task Ranking_signals_reach_every_alias_of_an_item_and_boost_its_score()
    {
        await using var sp = Build(AppComposition.TempRoot());
        var registry = sp.GetRequiredService<ILibraryItemRegistry>();
        var folders = sp.GetRequiredService<IVirtualFolderStore>();
        var store = sp.GetRequiredService<IClassificationStore>();
        await registry.EnsureAsync("hash-v1", MediaKind.Document, "item-1");
        await registry.EnsureAsync("hash-v2", MediaKind.Document, "item-1");
        await sp.GetRequiredService<IUserLibrary>().SetPinAsync("hash-v2", MediaKind.Document, AppId, true);
        await registry.EnsureAsync("photo-v1", MediaKind.Image, "item-2");
        await folders.AddItemsAsync((await folders.CreateFolderAsync("Kept")).Id, ["hash-v1", "item-2"]);
        // hash-v1 and hash-v2 are aliases of item-1. The pin is set on hash-v2, while the folder
        // entry and the confirmed aspect are on hash-v1. The image joins the folder by its item id
        // rather than by an alias.
        await store.UpsertAsync(Classified("hash-v1", ("type", "Financial", true)));

        // Passing a clock two days ahead makes every item at least two days old.
        var index = await FacetIndex.BuildAsync(registry, folders, store, AppId, DateTimeOffset.UtcNow.AddDays(2));
        // The upper-cased alias still resolves, so the lookup ignores case, and all three signals
        // arrive through the shared item.
        var signals = index.SignalsFor("HASH-V2");

        Assert.Equal((true, true, 1), (signals.Pinned, signals.InUserFolder, signals.ConfirmedAspectCount));
        Assert.True(signals.AgeDays >= 2);
        Assert.True(index.SignalsFor("photo-v1").InUserFolder);
        // Expected total is the base 0.5 plus three fixed increments, 0.72; an id never seen adds
        // nothing.
        Assert.Equal(0.5f + 0.15f + 0.05f + 0.02f, HybridRanker.Score(0.5f, signals).Total, 4);
        Assert.Equal(0.5f, HybridRanker.Score(0.5f, index.SignalsFor("unknown")).Total);
    }

    [Fact]
    public async Task Another_machine_reads_none_of_the_stores_and_the_index_is_rebuilt()
    {
        var root = AppComposition.TempRoot();
        var reads = 0;
        // Counts each request for the document text, so reads shows when indexing actually ran.
        Task<string> Text(CancellationToken _) { reads++; return Task.FromResult("Solar panels cover the roof of the school."); }
        await using (var sp = Build(root))
        {
            await sp.GetRequiredService<IVirtualFolderStore>().CreateFolderAsync("Work");
            await sp.GetRequiredService<IUserLibrary>().SetPinAsync("doc-1", MediaKind.Document, "tutor", true);
            var indexer = sp.GetRequiredService<IDocumentIndexer>();
            await indexer.EnsureIndexedAsync("doc-1", Text, Model);
            // The repeated call for the same document and model reads nothing, because the index
            // already exists.
            await indexer.EnsureIndexedAsync("doc-1", Text, Model);
            Assert.Equal(1, reads);
        }

        // Same storage root, different machine id.
        await using var other = Build(root, machineId: "another-machine");
        Assert.Empty(await other.GetRequiredService<IVirtualFolderStore>().ListFoldersAsync());
        Assert.Null(await other.GetRequiredService<IUserLibrary>().GetItemAsync("doc-1"));
        await other.GetRequiredService<IDocumentIndexer>().EnsureIndexedAsync("doc-1", Text, Model);
        // That machine sees no folders and no pin, and its indexer reads the text again, so the
        // first machine's index is not reused.
        Assert.Equal(2, reads);
    }

    [Fact]
    public async Task The_indexing_lock_holds_a_second_builder_until_the_first_lets_go()
    {
        await using var sp = Build(AppComposition.TempRoot());
        var gate = sp.GetRequiredService<IIndexingLock>();

        var first = await gate.AcquireAsync("doc|model|sig");
        var second = gate.AcquireAsync("doc|model|sig");
        // The pause gives the second request time to complete if the lock failed to block it.
        await Task.Delay(600);
        Assert.False(second.IsCompleted);
        // Disposing releases the key. The five-second bound turns a hang into a failure, and the
        // second handle is disposed as well.
        first.Dispose();
        (await second.WaitAsync(TimeSpan.FromSeconds(5))).Dispose();
    }
}
