using GalteVex.V2.Classification;
using GalteVex.V2.Core.Security;
using GalteVex.V2.Core.Settings;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Core.Telemetry;
using GalteVex.V2.Library;
using GalteVex.V2.Retrieval;
using GalteVex.V2.Storage.Annex;
using GalteVex.V2.VirtualFolders;
using Microsoft.Extensions.DependencyInjection;
using static AIAcademy.Tests.Library.LibraryHost;

namespace AIAcademy.Tests.Library;

/// <summary>One test per job of the library parts, through the services AddFileLibraryIntake composes.</summary>
public class LibraryJobTests
{
    private static DocumentClassification Classified(string id, params (string Aspect, string Value, bool Confirmed)[] aspects) =>
        new(id, Model.ToString(), DateTimeOffset.UtcNow,
            aspects.Select(a => new AspectValue(a.Aspect, [a.Value], 0.9) { Confirmed = a.Confirmed }).ToList(), []);

    [Fact]
    public async Task A_document_is_classified_stored_and_read_back()
    {
        await using var sp = Build(AppComposition.TempRoot());

        var c = await sp.GetRequiredService<IDocumentClassifier>().ClassifyAsync(
            "statement-1", "Financial statement from the bank. Pay by Friday. Questions: anna@example.com", Model);
        await sp.GetRequiredService<IClassificationStore>().UpsertAsync(c);

        Assert.Equal(["Financial"], c["type"]!.Values);
        Assert.Equal(["Pay"], c["action"]!.Values);
        Assert.Equal(["12"], c["word-count"]!.Values);
        Assert.Equal("anna@example.com", Assert.Single(c.Pii).Text);
        var stored = await sp.GetRequiredService<IClassificationStore>().GetAsync("statement-1");
        Assert.Equal(["Financial"], stored!["type"]!.Values);
    }

    [Fact]
    public async Task A_document_is_indexed_and_its_passage_found()
    {
        await using var sp = Build(AppComposition.TempRoot());
        var indexer = sp.GetRequiredService<IDocumentIndexer>();
        var text = string.Concat(Enumerable.Repeat("The garden is watered every morning before school. ", 8))
                 + string.Concat(Enumerable.Repeat("Invoices are paid at the end of each month. ", 8));

        var index = await indexer.EnsureIndexedAsync("notes-1", _ => Task.FromResult(text), Model, new ChunkOptions(300, 0));
        var hits = await indexer.SearchAsync(index, "when are invoices paid", Model, topK: 1);

        Assert.True(index.Chunks.Count > 1);
        Assert.Contains("Invoices are paid", Assert.Single(hits).Chunk.Text);
    }

    [Fact]
    public async Task Folders_form_a_tree_hold_items_and_come_back_after_a_restore()
    {
        var root = AppComposition.TempRoot();
        string workId, taxesId;
        await using (var sp = Build(root))
        {
            var folders = sp.GetRequiredService<IVirtualFolderStore>();
            var work = await folders.CreateFolderAsync("Work");
            var taxes = await folders.CreateFolderAsync("Taxes", work.Id);
            (workId, taxesId) = (work.Id, taxes.Id);
            await folders.AddItemsAsync(taxes.Id, ["doc-a", "doc-b"]);
            var snapshot = await folders.ListFoldersAsync();
            var members = await folders.ListItemsAsync(taxes.Id);

            await Assert.ThrowsAsync<InvalidOperationException>(() => folders.MoveFolderAsync(work.Id, taxes.Id));
            await folders.DeleteFolderAsync(work.Id);
            Assert.Empty(await folders.ListFoldersAsync());

            await folders.RestoreFoldersAsync(snapshot, new Dictionary<string, IReadOnlyList<string>> { [taxes.Id] = members });
        }

        await using var again = Build(root);
        var reopened = again.GetRequiredService<IVirtualFolderStore>();
        Assert.Equal([taxesId], await reopened.ListFoldersForItemAsync("DOC-A"));
        Assert.Equal(workId, (await reopened.ListFoldersAsync()).Single(f => f.Id == taxesId).ParentId);
    }

    [Fact]
    public async Task The_library_joins_registry_pins_folders_and_classification()
    {
        var root = AppComposition.TempRoot();
        await using var sp = Build(root);
        var library = sp.GetRequiredService<IUserLibrary>();
        var folders = sp.GetRequiredService<IVirtualFolderStore>();
        await folders.AddItemsAsync((await folders.CreateFolderAsync("Receipts")).Id, ["doc-1"]);
        await sp.GetRequiredService<IClassificationStore>().UpsertAsync(Classified("doc-1", ("type", "Financial", false)));

        await library.SetPinAsync("doc-1", MediaKind.Document, "tutor", pinned: true, rank: 3);
        var item = await library.GetItemAsync("doc-1");

        Assert.Equal(3, item!.Pins["tutor"]);
        Assert.Equal("Receipts", Assert.Single(item.Folders).Name);
        Assert.Equal("Financial", item.Classification!["type"]!.Values[0]);

        var pins = new RegistryPinStore(sp.GetRequiredService<ILibraryItemRegistry>(), "tutor", MediaKind.Document);
        await pins.SaveAsync(["doc-2", "doc-1"]);
        await pins.SaveAsync(["doc-1", "doc-2"]);
        var reloaded = new FileLibraryItemRegistry(
            Path.Combine(sp.GetRequiredService<ISharedStorage>().UserDataCorpus, "_library", "registry"),
            sp.GetRequiredService<IUserDataCipher>());
        Assert.Equal(["doc-1", "doc-2"], await new RegistryPinStore(reloaded, "tutor", MediaKind.Document).LoadAsync());
    }

    [Fact]
    public async Task File_provenance_is_recorded_protected_and_read_back()
    {
        var root = AppComposition.TempRoot();
        await using (var sp = Build(root))
        {
            var recorder = sp.GetRequiredService<IFileProvenanceRecorder>();
            await recorder.RecordAsync(new FileProvenanceEvent(@"C:\notes\plan.txt", "plan.txt", "created", SizeBytes: 10));
            await recorder.RecordAsync(new FileProvenanceEvent("C:/notes/plan.txt/", "", "opened"));
        } // disposing the container flushes the debounced annex

        await using var again = Build(root);
        var reader = again.GetRequiredService<IAnnexReader>();
        var entry = Assert.Single(reader.Read(AppId));
        Assert.Equal([AppId], reader.KnownAppIds());
        Assert.Equal(("C:/notes/plan.txt", "plan.txt", 10L, 1, "opened"),
            (entry.Path, entry.Name, entry.SizeBytes, entry.AccessCount, entry.LastVerb));
        Assert.Equal(2, Assert.Single(entry.RecentAccess).Count);
        Assert.True(UserDataProtector.LooksProtected(
            File.ReadAllBytes(AnnexFile.PathFor(again.GetRequiredService<ISharedStorage>(), AppId))));
    }

    [Fact]
    public async Task A_cross_app_query_finds_shared_items_ranks_pins_first_and_follows_the_settings()
    {
        await using var sp = Build(AppComposition.TempRoot());
        var corpus = sp.GetRequiredService<ISharedStorage>().UserDataCorpus;
        var machineId = sp.GetRequiredService<IMachineIdProvider>().MachineId;
        FileClassificationStore StoreOf(string app) => new(Path.Combine(corpus, app, "classifications"), machineId);
        await sp.GetRequiredService<IClassificationStore>().UpsertAsync(Classified("mine", ("type", "Financial", true)));
        await StoreOf("notes").UpsertAsync(Classified("theirs", ("type", "Financial", false)));
        await StoreOf("notes").UpsertAsync(Classified("health", ("type", "Financial", false), ("regulated", "GDPR_HEALTH", false)));
        await StoreOf("aiblog").UpsertAsync(Classified("blog", ("type", "Financial", false)));
        await sp.GetRequiredService<IUserLibrary>().SetPinAsync("theirs", MediaKind.Document, "tutor", true);
        var query = sp.GetRequiredService<ICrossAppQueryService>();

        var hits = await query.QueryAsync(CrossAppQuery.ForAspect("type", "financial"));
        var confirmed = await query.QueryAsync(CrossAppQuery.ForAspect("type", "Financial") with { ConfirmedOnly = true });
        await sp.GetRequiredService<IAppSettingsStore>().SetAsync(SettingsBackedKnowledgeParticipationPolicy.KeyPrefix + "notes", "false");
        var withoutNotes = await query.QueryAsync(CrossAppQuery.ForAspect("type", "Financial"));

        Assert.Equal(["notes/theirs", "ai-academy/mine"], hits.Select(h => $"{h.SourceApp}/{h.DocumentId}"));
        Assert.Equal("mine", Assert.Single(confirmed).DocumentId);
        Assert.Equal("mine", Assert.Single(withoutNotes).DocumentId);
    }
}
