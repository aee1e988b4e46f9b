using System.Diagnostics;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Engine.Backends.Shared;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Engine.Backends.EngineA;

/// <summary>
/// Local AI Engine A: the managed Ollama-style runtime (<c>ollama serve</c>), its models kept under
/// the shared models folder.
/// </summary>
public sealed class EngineAManager : ManagedRuntime
{
    public EngineAManager(ISharedStorage storage, HttpClient http, ILogger log,
        IEngineUpdatePolicy policy, ICrossProcessUpdateLock updateLock)
        : base("enginea", storage, http, log, policy, updateLock)
    {
    }

    protected override string ExecutableName => "ollama";
    protected override string HealthPath => "/api/version";

    protected override void Configure(ProcessStartInfo start, int port)
    {
        start.ArgumentList.Add("serve");
        start.Environment["OLLAMA_HOST"] = $"127.0.0.1:{port}";
        start.Environment["OLLAMA_MODELS"] = Storage.Ensure(Path.Combine(Storage.Models, "enginea"));
    }
}
