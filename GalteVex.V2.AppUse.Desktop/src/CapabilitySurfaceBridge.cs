using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalteVex.V2.Capabilities;
using Microsoft.Extensions.DependencyInjection;

namespace GalteVex.V2.AppUse.Desktop;

/// <summary>
/// The embedding surface's view of the app's capabilities: a JSON bridge over the registered
/// <see cref="ICapabilityProvider"/> set, with a streaming core and a single-frame JSON result.
/// </summary>
public static class CapabilitySurfaceBridge
{
    /// <summary>The most chunks a single invocation may produce before it is cut off.</summary>
    public const int MaxBufferedChunks = 4000;

    /// <summary>The most payload bytes (~32 MB) a single invocation may produce before it is cut off.</summary>
    public const long MaxBufferedPayloadBytes = 32L * 1024 * 1024;

    /// <summary>The empty listing — the bridge's degraded result for a listing that fails
    /// (never a throw across the boundary).</summary>
    public const string EmptyListJson = "{\"capabilities\":[]}";

    /// <summary>Distinct-on-id listing of every registered provider across the app's components;
    /// a failure degrades to the empty answer.</summary>
    public static string ListJson(IServiceProvider sp)
    {
        try
        {
            // Traits keys are written as registered, because PropertyNamingPolicy does not rename
            // dictionary keys.
            var envelope = new ListEnvelope(
                sp.GetServices<ICapabilityProvider>()
                    .Select(p => new ListEntry(p.CapabilityId, p.Traits))
                    .GroupBy(e => e.Id, StringComparer.Ordinal)
                    .Select(g => g.First())
                    .ToList());
            // WhenWritingNull drops null members from each entry.
            return JsonSerializer.Serialize(envelope, WireOptions);
        }
        catch
        {
            return EmptyListJson;
        }
    }

    /// <summary>Invoke the capability named in the request JSON and serialize every chunk as one
    /// envelope. Not-found, unavailable and failing invocations become error chunks (never a
    /// throw); a ~32 MB payload / chunk-count cap applies.</summary>
    public static async Task<string> InvokeJsonAsync(
        IServiceProvider sp, string? argumentsJson, CancellationToken ct = default)
    {
        // Every chunk is held in memory until the end. Only the transport limits bound the
        // buffer's size.
        var chunks = new List<CapabilityChunk>();
        await foreach (var chunk in RunRequestAsync(sp, argumentsJson, ct).ConfigureAwait(false))
        {
            chunks.Add(chunk);
        }

        return SerializeChunks(chunks);
    }

    /// <summary>The streaming core: resolves the first provider for the request's id, checks its
    /// availability, runs it (through an attended presenter when one can present now) and streams
    /// its chunks, ending with an error chunk on failure or when the transport limits are hit.</summary>
    internal static async IAsyncEnumerable<CapabilityChunk> RunRequestAsync(
        IServiceProvider sp, string? argumentsJson,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        CapabilityRequest? request = null;
        ICapabilityProvider? provider = null;
        CapabilityChunk? terminal = null;
        // Same rule as in the loop below: parse, lookup and availability failures are collected
        // into a terminal chunk and yielded outside the try. A throwing CheckAvailabilityAsync
        // ends as "capability_failed".
        try
        {
            request = ParseRequest(argumentsJson);
            if (request is null || string.IsNullOrWhiteSpace(request.CapabilityId))
            {
                terminal = CapabilityChunk.Error("capability_unsupported", "Request JSON is missing 'capabilityId'.");
            }
            else
            {
                // Non-null local for the lambda to capture.
                var requested = request;
                // The first registered provider wins, matching the entry ListJson keeps for a
                // duplicated id.
                provider = sp.GetServices<ICapabilityProvider>()
                    .FirstOrDefault(p => string.Equals(p.CapabilityId, requested.CapabilityId, StringComparison.Ordinal));
                if (provider is null)
                {
                    terminal = CapabilityChunk.Error(
                        "capability_unsupported", $"This app provides no '{request.CapabilityId}' capability.");
                }
                else
                {
                    var availability = await provider.CheckAvailabilityAsync(ct).ConfigureAwait(false);
                    if (!availability.Available)
                    {
                        terminal = CapabilityChunk.Error(
                            availability.ReasonKey ?? "capability_unavailable",
                            $"'{request.CapabilityId}' is not currently available in this app.");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            terminal = CapabilityChunk.Error("capability_failed", ex.Message);
        }

        if (terminal is not null)
        {
            yield return terminal;
            yield break;
        }

        // An attended request is driven through a presenter that can present now.
        IAsyncEnumerable<CapabilityChunk> execution = provider!.InvokeAsync(request!, ct);
        // A presenter lookup that throws, or finds no presenter able to present now, leaves the
        // provider's own stream in place.
        if (request!.IsAttended())
        {
            IAttendedCapabilityPresenter? presenter = null;
            var resolved = provider;
            try
            {
                presenter = sp.GetServices<IAttendedCapabilityPresenter>()
                    .FirstOrDefault(x => string.Equals(
                        x.CapabilityId, resolved.CapabilityId, StringComparison.Ordinal)
                        && x.CanPresentNow());
            }
            catch
            {
            }

            if (presenter is not null)
            {
                execution = presenter.PresentAsync(request, ct);
            }
        }

        const int maxChunks = MaxBufferedChunks;
        const long maxPayloadBytes = MaxBufferedPayloadBytes;
        var bufferedChunks = 0;
        long bufferedPayloadBytes = 0;
        var enumerator = execution.GetAsyncEnumerator(ct);
        try
        {
            while (true)
            {
                CapabilityChunk? next = null;
                CapabilityChunk? bridgeFailure = null;
                // C# forbids yield return inside a try that has a catch, so a failure is caught
                // into a local and yielded afterwards. A provider that throws mid-stream keeps the
                // chunks already sent and ends with one "capability_failed" chunk.
                try
                {
                    if (await enumerator.MoveNextAsync().ConfigureAwait(false))
                    {
                        next = enumerator.Current;
                    }
                }
                catch (Exception ex)
                {
                    bridgeFailure = CapabilityChunk.Error("capability_failed", ex.Message);
                }

                if (bridgeFailure is not null)
                {
                    yield return bridgeFailure;
                    yield break;
                }

                if (next is null)
                {
                    yield break;
                }

                // The chunk is delivered before the limits are counted, so the chunk that crosses
                // a limit still reaches the caller. A "truncated" error chunk follows it. At
                // exactly 4000 chunks the stream stops even if the provider had nothing left, so
                // the envelope holds 4001 entries.
                yield return next;

                bufferedChunks++;
                // Data counts bytes, but Text and Json count string length in chars.
                bufferedPayloadBytes += (next.Data?.Length ?? 0)
                    + (next.Text?.Length ?? 0) + (next.Json?.Length ?? 0);
                if (bufferedChunks >= maxChunks || bufferedPayloadBytes >= maxPayloadBytes)
                {
                    yield return CapabilityChunk.Error(
                        "truncated",
                        $"Result exceeded the capability transport limits "
                        + $"(~{maxPayloadBytes / (1024 * 1024)} MB payload / {maxChunks} chunks) "
                        + "and was cut off.");
                    yield break;
                }
            }
        }
        finally
        {
            if (enumerator is not null)
            {
                // Also runs when the consumer stops early or the limits cut the stream, so the
                // provider or presenter iterator is always disposed.
                await enumerator.DisposeAsync();
            }
        }
    }

    /// <summary>Serialize the whole invocation as one envelope frame.</summary>
    public static string SerializeChunks(IReadOnlyList<CapabilityChunk> chunks)
        => JsonSerializer.Serialize(new ChunksEnvelope(chunks), WireOptions);

    // ---- JSON wire (lenient: property names are read case-insensitively; an empty or
    // non-object request is null, malformed input becomes an error chunk) ----

    private sealed record ListEnvelope(IReadOnlyList<ListEntry> Capabilities);
    private sealed record ListEntry(string Id, IReadOnlyDictionary<string, string> Traits);
    private sealed record ChunksEnvelope(IReadOnlyList<CapabilityChunk> Chunks);

    private static readonly JsonSerializerOptions WireOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private static CapabilityRequest? ParseRequest(string? argumentsJson)
    {
        if (string.IsNullOrWhiteSpace(argumentsJson))
        {
            return null;
        }

        // Malformed JSON throws here and surfaces as a "capability_failed" chunk.
        using var doc = JsonDocument.Parse(argumentsJson);
        if (doc.RootElement.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var root = doc.RootElement;
        var args = new Dictionary<string, string>(StringComparer.Ordinal);
        // Property names are matched case-insensitively (OrdinalIgnoreCase).
        if (TryGetPropertyCi(root, "args", out var argsElement) && argsElement.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in argsElement.EnumerateObject())
            {
                // A repeated name keeps its last value. A JSON null is stored as null despite the
                // non-nullable value type. Other kinds keep their raw JSON text, for example 5
                // becomes "5" and an object becomes its JSON.
                args[prop.Name] = prop.Value.ValueKind switch
                {
                    JsonValueKind.String => prop.Value.GetString()!,
                    JsonValueKind.Null => null!,
                    _ => prop.Value.ToString(),
                };
            }
        }

        byte[]? data = null;
        var dataBase64 = GetStringCi(root, "dataBase64");
        if (!string.IsNullOrEmpty(dataBase64))
        {
            // Invalid base64 throws FormatException, which surfaces as "capability_failed".
            data = Convert.FromBase64String(dataBase64);
        }

        return new CapabilityRequest
        {
            CapabilityId = GetStringCi(root, "capabilityId") ?? string.Empty,
            Args = args,
            Data = data,
            DataFormat = GetStringCi(root, "dataFormat"),
            SampleRate = GetInt32Ci(root, "sampleRate") ?? 16_000,
            Channels = GetInt32Ci(root, "channels") ?? 1,
        };
    }

    private static bool TryGetPropertyCi(JsonElement obj, string name, out JsonElement value)
    {
        foreach (var prop in obj.EnumerateObject())
        {
            // With names that differ only in case, the first match in document order is used.
            if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = prop.Value;
                return true;
            }
        }

        value = default;
        return false;
    }

    private static string? GetStringCi(JsonElement obj, string name)
        => TryGetPropertyCi(obj, name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static int? GetInt32Ci(JsonElement obj, string name)
        => TryGetPropertyCi(obj, name, out var value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt32(out var n)
                ? n
                : null;
}
