using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Settings;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Core.Telemetry;
using GalteVex.V2.Retrieval.Lexical;
using GalteVex.V2.Storage.Annex;
using Microsoft.Extensions.DependencyInjection;

namespace AIAcademy.Tests.Library;

/// <summary>
/// The library as the host composes it (AddV2AppCore §1 storage, §2 machine id, §5 settings, §6
/// AddFileProvenance + AddFileLibraryIntake), with the engine's completion and embeddings played by
/// the two doubles below. Storage goes to a temp folder.
/// </summary>
internal static class LibraryHost
{
    public const string AppId = "ai-academy";
    public static readonly ModelKey Model = new("test", "tiny", "q4");

    public static ServiceProvider Build(string root, string machineId = "library-machine")
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<ISharedStorage>(new SharedStorage(root, root));
        services.AddSingleton<IMachineIdProvider>(new FixedMachine(machineId));
        services.AddSingleton<IAppSettingsStore>(sp => new JsonAppSettingsStore(sp.GetRequiredService<ISharedStorage>(), AppId));
        services.AddSingleton(DispatchProxy.Create<IAIEngineService, ClassifyingEngine>());
        services.AddSingleton<IEmbeddingsService, WordEmbeddings>();
        services.AddFileProvenance(AppId);
        services.AddFileLibraryIntake(AppId);
        return services.BuildServiceProvider();
    }


    private sealed record FixedMachine(string MachineId) : IMachineIdProvider
    {
        public bool IsOsDerived => false;
    }
}

/// <summary>
/// Plays the engine's CompleteAsync: reads the aspect lines of the system prompt and answers, in the
/// JSON form the classifier parses, each select aspect with the allowed values the document names,
/// plus one discovered aspect holding the document's word count.
/// </summary>
public class ClassifyingEngine : DispatchProxy
{
    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        if (method?.Name != nameof(IAIEngineService.CompleteAsync)) throw new NotSupportedException(method?.Name);
        var request = (ChatRequest)args![1]!;
        var answer = new Dictionary<string, object>();
        foreach (Match line in Regex.Matches(request.SystemPrompt!, @"^- (\S+) \(.*SELECT (exactly one|any) of: (.+)$", RegexOptions.Multiline))
        {
            var named = line.Groups[3].Value.Split(" | ")
                .Where(c => Regex.IsMatch(request.Prompt, $@"\b{Regex.Escape(c)}\b", RegexOptions.IgnoreCase)).ToList();
            if (named.Count > 0)
                answer[line.Groups[1].Value] = new { values = line.Groups[2].Value == "any" ? named : named.Take(1), confidence = 0.9 };
        }
        answer["additional"] = new Dictionary<string, object>
        {
            ["word-count"] = new { values = new[] { LexicalTokenizer.Tokenize(request.Prompt).Count.ToString() }, confidence = 1.0 },
        };
        return Task.FromResult(JsonSerializer.Serialize(answer));
    }
}

/// <summary>Plays the engine's embeddings: a bag of words hashed into 64 dimensions, so shared words mean similar vectors.</summary>
internal sealed class WordEmbeddings : IEmbeddingsService
{
    public int Calls;

    public Task<IReadOnlyList<float[]>> EmbedAsync(IReadOnlyList<string> inputs, ModelKey model, CancellationToken ct = default)
    {
        Interlocked.Increment(ref Calls);
        return Task.FromResult<IReadOnlyList<float[]>>(inputs.Select(text =>
        {
            var v = new float[64];
            foreach (var word in LexicalTokenizer.Tokenize(text))
                v[word.Aggregate(7, (h, c) => (h * 31 + c) & 0xffff) % 64] += 1;
            return v;
        }).ToList());
    }

    public Task<EnginePrerequisiteSummary> CheckPrerequisitesAsync(ModelKey model, CancellationToken ct = default) =>
        throw new NotSupportedException();
}
