/*
 * Tests the AI engine's catalog refresh from a cloud provider, installing a local model with
 * progress, and streaming completions both locally and in the cloud. It also covers embeddings
 * served from a cache, Free tier locking, the errors for an unknown runtime or an unreachable
 * server, and resuming a partial model download. InitializeAsync starts a local HTTP server, and
 * each test calls Compose, which builds a fresh service provider over its own temporary folder and
 * records it in _providers. DisposeAsync disposes every recorded provider first and the server
 * last. Named HTTP clients and stored provider credentials point the engines at that server or, in
 * the error test, at a closed port.
 */
using System.Net;
using System.Net.Sockets;
using GalteVex.V2.AppHost;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Core.Providers;
using GalteVex.V2.Core.Settings;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Engine.Backends;
using GalteVex.V2.Engine.DependencyInjection;
using GalteVex.V2.Engine.Downloads;
using GalteVex.V2.Engine.Embeddings;
using GalteVex.V2.Engine.Orchestrator;
using GalteVex.V2.Engine.Registry;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using StandIn.Servers;

namespace AIAcademy.Tests.Engine;

/// <summary>
/// The engine as AddV2EngineRuntime composes it for AI Academy, Free tier, with Engine A, the
/// external engine and the cloud providers pointed at the stand-in model server.
/// </summary>
public sealed class EngineTests : IAsyncLifetime
{
    /// <summary>
    /// Keys on the enginea runtime shared across tests: the first for completions, the second for
    /// embeddings.
    /// </summary>
    private static readonly ModelKey Llama = new("enginea", "llama3.2", "1b");
    private static readonly ModelKey Nomic = new("enginea", "nomic-embed-text", "v1.5");
    private WebApplication _server = null!;
    private Uri _base = null!;
    /// <summary>
    /// Every provider built by Compose, kept so that DisposeAsync can dispose each one after the
    /// test.
    /// </summary>
    private readonly List<ServiceProvider> _providers = [];

    public async ValueTask InitializeAsync() => (_server, _base) = await StandInServers.StartAsync();

    public async ValueTask DisposeAsync()
    {
        foreach (var sp in _providers) await sp.DisposeAsync();
        await _server.DisposeAsync();
    }

    /// <summary>
    /// engineA overrides the address of the galtevex.enginea client, freePolicy is registered only
    /// when given, and more runs last, so its registrations come after all the defaults.
    /// </summary>
    private ServiceProvider Compose(Uri? engineA = null, IFreeModelPolicy? freePolicy = null, Action<IServiceCollection>? more = null)
    {
        // Each composition gets a new temp folder, used as both storage root and user data, so
        // settings and installed models never carry over from one provider to another.
        var root = Directory.CreateTempSubdirectory("engine-tests-").FullName;
        var storage = new SharedStorage(root, userDataOverride: root);
        var services = new ServiceCollection().AddLogging();
        services.AddSingleton<ISharedStorage>(storage);
        services.AddSingleton<IAppSettingsStore>(new JsonAppSettingsStore(storage, "ai-academy"));
        // Free tier as the composed app answers it: no licence source grants anything.
        services.AddSingleton<ILicenseService>(new CompositeLicenseService([]));
        if (freePolicy is not null) services.AddSingleton(freePolicy);
        // Engine A run by the host (here the stand-in) instead of a runtime the app installs.
        services.AddHttpClient("galtevex.enginea", c => c.BaseAddress = engineA ?? _base);
        services.AddV2EngineRuntime(new V2EngineRuntimeOptions { AppId = "ai-academy", Configuration = new ConfigurationBuilder().Build() });
        // Embeddings are pointed at the same server's base address.
        services.AddEmbeddings(new OllamaOptions { BaseUrl = _base.ToString() });
        more?.Invoke(services);
        var sp = services.BuildServiceProvider();
        _providers.Add(sp);
        return sp;
    }

    /// <summary>
    /// Stores the cloud-openai credential with the given base URL, which decides where that
    /// provider's requests are sent.
    /// </summary>
    private async Task ConfigureCloudAsync(ServiceProvider sp, string baseUrl)
        => await sp.GetRequiredService<IProviderCredentialStore>().SetAsync("cloud-openai",
            new ProviderCredential { ApiKey = "standin-key", BaseUrl = baseUrl });

    /// <summary>
    /// Drains a streamed completion into a list, so tests can count the pieces and join them.
    /// </summary>
    private static async Task<List<string>> Collect(IAsyncEnumerable<string> pieces)
    {
        var list = new List<string>();
        await foreach (var p in pieces) list.Add(p);
        return list;
    }

    [Fact]
    public async Task Catalog_refresh_fills_the_registry()
    {
        var sp = Compose();
        await ConfigureCloudAsync(sp, _base + "cloud/v1");
        // Picks the cloud refresher from all registered IModelCatalogRefresher services; Single
        // fails if there is none, or more than one.
        var refresher = sp.GetServices<IModelCatalogRefresher>().OfType<CloudModelCatalogRefresher>().Single();

        var result = await refresher.RefreshAsync(force: true);

        // The refresh must report no errors, and afterwards the cloud model must be listed by
        // GetModelsAsync and marked installed.
        Assert.Empty(result.Errors);
        var models = await sp.GetRequiredService<IAIEngineService>().GetModelsAsync("cloud-openai");
        Assert.Contains(models, m => m.Key == new ModelKey("cloud-openai", "standin-gpt-mini", "default") && m.IsInstalled);
    }

    [Fact]
    public async Task Install_with_progress_then_set_active_and_stream_a_local_completion()
    {
        var sp = Compose();
        var engine = sp.GetRequiredService<IAIEngineService>();
        var reports = new List<DownloadProgress>();

        // Setting a model active that isn't installed yet installs it. SyncProgress reports
        // synchronously, so reports is complete by the time the await returns.
        await engine.SetActiveModelAsync(Llama, new SyncProgress(reports.Add));

        Assert.Equal(Llama, engine.SelectedKey);
        // The choice is persisted as the key's string form under ActiveModelSettingKey.
        Assert.Equal(Llama.ToString(), sp.GetRequiredService<IAppSettingsStore>().Get<string>(AIEngineService.ActiveModelSettingKey));
        Assert.Equal(1_300_000_000, reports[^1].TotalBytes);
        // The last report carries the total size, and the largest received count must reach it,
        // which shows the download finished.
        Assert.Equal(reports[^1].TotalBytes, reports.Max(r => r.BytesReceived));
        Assert.True(await engine.IsModelInstalledAsync(Llama));

        // With no key given, streaming uses the selected model, whose name opens the expected
        // reply.
        var pieces = await Collect(engine.CompleteStreamingAsync(new ChatRequest { Prompt = "Hello there" }));

        // More than three pieces shows that the reply arrived in parts rather than as one string.
        Assert.True(pieces.Count > 3);
        Assert.StartsWith("[llama3.2:1b] You said: Hello there", string.Concat(pieces));
    }

    [Fact]
    public async Task Streams_a_completion_on_a_cloud_provider_cut_at_the_token_limit()
    {
        var sp = Compose();
        await ConfigureCloudAsync(sp, _base + "cloud/v1");
        var engine = sp.GetRequiredService<IAIEngineService>();

        var pieces = await Collect(engine.CompleteStreamingAsync(new ModelKey("cloud-openai", "standin-gpt-mini", "default"),
            new ChatRequest { Prompt = "What is a neural network?", MaxTokens = 4 }));

        // With MaxTokens = 4, the expected reply stops right after the first word of the prompt.
        Assert.Equal("[standin-gpt-mini] You said: What", string.Concat(pieces));
    }

    [Fact]
    public async Task Embeds_with_a_self_installing_model_and_answers_repeats_from_the_cache()
    {
        var sp = Compose();
        var embeddings = sp.GetRequiredService<IEmbeddingsService>();

        // The embedding key isn't installed beforehand, so EmbedAsync is expected to install the
        // model itself.
        var vectors = await embeddings.EmbedAsync(["the cat sat on the mat", "the cat sat on a mat", "stock prices fell"], Nomic);

        Assert.All(vectors, v => Assert.Equal(768, v.Length));
        float Dot(float[] a, float[] b) => a.Zip(b, (x, y) => x * y).Sum();
        // Dot products compare the vectors: the two near-identical sentences must score higher
        // together than either does with the unrelated one.
        Assert.True(Dot(vectors[0], vectors[1]) > Dot(vectors[0], vectors[2]));

        // With the server stopped, the repeated text can only be answered from the cache, and it
        // must return exactly the same vector.
        await _server.StopAsync();
        var again = await embeddings.EmbedAsync(["the cat sat on the mat"], Nomic);
        Assert.Equal(vectors[0], again[0]);
    }

    [Fact]
    public async Task A_non_free_embedding_model_is_refused_on_the_Free_tier()
    {
        // The free list a host builds from the embedding defaults (no feature module adds any).
        var sp = Compose(freePolicy: new WhitelistFreeModelPolicy(EmbeddingDefaults.FreeEmbeddingKeys));
        // ActivatorUtilities builds the manager from the provider, so it receives the whitelist
        // policy registered by Compose.
        var manager = ActivatorUtilities.CreateInstance<EmbeddingModelManager>(sp);
        var large = new ModelKey("enginea", "mxbai-embed-large", "335m");

        // A key outside the free list is locked: installing or embedding with it throws
        // LicenseRequiredException, while a free key still installs.
        Assert.True(manager.IsLocked(large));
        await Assert.ThrowsAsync<LicenseRequiredException>(() => manager.EnsureInstalledAsync(large));
        await Assert.ThrowsAsync<LicenseRequiredException>(() => manager.EmbedAsync("text", large));
        await manager.EnsureInstalledAsync(Nomic);
        Assert.True(await manager.IsInstalledAsync(Nomic));
    }

    [Fact]
    public async Task An_unknown_runtime_and_an_unreachable_server_end_in_the_engine_errors()
    {
        // Binding port 0 lets the OS choose a free port; stopping the listener right away leaves
        // an address where connections are expected to fail.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        var sp = Compose(engineA: new Uri($"http://127.0.0.1:{port}/"));
        var engine = sp.GetRequiredService<IAIEngineService>();

        var unknown = await Assert.ThrowsAsync<InvalidOperationException>(
            () => engine.CompleteAsync(new ModelKey("nosuch", "model", "default"), new ChatRequest { Prompt = "hi" }));
        // A runtime that no engine serves fails with a message naming that runtime.
        Assert.Contains("No engine in this app serves runtime 'nosuch'", unknown.Message);

        var unreachable = await Assert.ThrowsAsync<InvalidOperationException>(() => engine.SetActiveModelAsync(Llama));
        // An unreachable engine A makes SetActiveModelAsync fail with the address in the message
        // and leaves SelectedKey null.
        Assert.Contains($"No enginea runtime answers at http://127.0.0.1:{port}", unreachable.Message);
        Assert.Null(engine.SelectedKey);

        // A cloud provider at the closed port surfaces HttpRequestException itself rather than an
        // InvalidOperationException.
        await ConfigureCloudAsync(sp, $"http://127.0.0.1:{port}/v1");
        await Assert.ThrowsAsync<HttpRequestException>(() => engine.CompleteAsync(
            new ModelKey("cloud-openai", "standin-gpt-mini", "default"), new ChatRequest { Prompt = "hi" }));
    }

    [Fact]
    public async Task Engine_B_resumes_its_GGUF_download_then_answers_over_the_OpenAI_routes()
    {
        var sp = Compose(more: s =>
        {
            // The Hugging Face host is fixed in the code: its downloads are sent to the stand-in.
            s.AddHttpClient<DownloadManager>().ConfigurePrimaryHttpMessageHandler(() => new ToStandIn(_base));
            s.AddHttpClient("galtevex.engineb", c => c.BaseAddress = _base);
        });
        var key = new ModelKey("engineb", "qwen2.5-0.5b-instruct", "q4_k_m");
        var file = _base + "Qwen/Qwen2.5-0.5B-Instruct-GGUF/resolve/main/qwen2.5-0.5b-instruct-q4_k_m.gguf";
        // The whole file is fetched directly first, to compare the finished download against it.
        var whole = await new HttpClient().GetByteArrayAsync(file);
        var dir = Path.Combine(sp.GetRequiredService<ISharedStorage>().Models, "engineb", "Qwen_Qwen2.5-0.5B-Instruct-GGUF");
        Directory.CreateDirectory(dir);
        // Only the first 1000 bytes are written, as a .part file in the model's folder, so the
        // download has to continue from that point.
        await File.WriteAllBytesAsync(Path.Combine(dir, "qwen2.5-0.5b-instruct-q4_k_m.gguf.part"), whole[..1000]);
        var engine = sp.GetRequiredService<IAIEngineService>();
        var reports = new List<DownloadProgress>();

        await engine.SetActiveModelAsync(key, new SyncProgress(r => { lock (reports) reports.Add(r); }));
        // Engine B reports through Progress<T>, which posts to the thread pool: the first report may land after the await.
        for (var i = 0; i < 50 && reports.Count == 0; i++) await Task.Delay(100);

        // The finished file must equal the whole file byte for byte, which shows that the resumed
        // bytes were joined correctly onto the partial ones.
        Assert.Equal(whole, await File.ReadAllBytesAsync(Path.Combine(dir, "qwen2.5-0.5b-instruct-q4_k_m.gguf")));
        Assert.Equal(whole.Length, reports[0].TotalBytes);
        Assert.Equal(key, reports[0].Model);
        var reply = await engine.CompleteAsync(key, new ChatRequest { Prompt = "Hi", SystemPrompt = "Be brief." });
        // The expected reply counts two messages and three words, which matches the system prompt
        // and the user prompt taken together.
        Assert.Equal("[qwen2.5-0.5b-instruct:q4_k_m] You said: Hi (2 messages, 3 words)", reply);
    }

    /// <summary>
    /// Keeps each request's path and query and replaces its scheme, host and port with those of the
    /// given base address before passing the request on.
    /// </summary>
    private sealed class ToStandIn(Uri standIn) : DelegatingHandler(new SocketsHttpHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            request.RequestUri = new Uri(standIn, request.RequestUri!.PathAndQuery);
            return base.SendAsync(request, ct);
        }
    }

    /// <summary>
    /// IProgress that calls the action at once on the reporting thread, unlike Progress&lt;T&gt;,
    /// so every report is recorded before the reporting call continues.
    /// </summary>
    private sealed class SyncProgress(Action<DownloadProgress> report) : IProgress<DownloadProgress>
    {
        public void Report(DownloadProgress value) => report(value);
    }
}
