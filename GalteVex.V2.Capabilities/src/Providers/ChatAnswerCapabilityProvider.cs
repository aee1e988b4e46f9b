/*
 * Answers a chat prompt by relaying the AI engine's streamed completion as capability chunks. The
 * prompt comes from the prompt or text argument. A parseable model argument picks a specific
 * model; otherwise the engine's keyless overload is used. Each non-empty engine string becomes a
 * Delta chunk and a normal end adds Done, while an engine failure ends the stream with one Error
 * chunk instead.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using GalteVex.V2.Core.Engine;

namespace GalteVex.V2.Capabilities.Providers;

/// <summary>
/// The reference provider for <c>chat.answer</c>: relays the active model's streamed answer.
/// One ModelKey; switch models by changing the key (default = the session active model).
/// Optional request.args: "model" (ModelKey as text), "system" (instruction text).
/// Cooperative cancellation.
/// </summary>
public sealed class ChatAnswerCapabilityProvider : ICapabilityProvider
{
    private IAIEngineService _engine;

    public ChatAnswerCapabilityProvider(IAIEngineService engine)
    {
        _engine = engine;
    }

    public string CapabilityId => "chat.answer";

    public Task<CapabilityAvailability> CheckAvailabilityAsync(CancellationToken ct = default)
    {
        try
        {
            // Availability depends only on whether the engine reports an active model. Any
            // exception from reading it is reported as engine_unavailable rather than thrown.
            return Task.FromResult(_engine.ActiveModel != null ? CapabilityAvailability.Ok : CapabilityAvailability.No("no_active_model"));
        }
        catch
        {
            return Task.FromResult(CapabilityAvailability.No("engine_unavailable"));
        }
    }

    public async IAsyncEnumerable<CapabilityChunk> InvokeAsync(CapabilityRequest request, [EnumeratorCancellation] CancellationToken ct = default)
    {
        // The text argument is read only when prompt is null, not when it is empty. A blank result
        // yields a single missing_prompt Error with no Done chunk.
        var prompt = request.Arg("prompt") ?? request.Arg("text");
        if (string.IsNullOrWhiteSpace(prompt))
        {
            yield return CapabilityChunk.Error("missing_prompt", "chat.answer requires 'prompt'.");
            yield break;
        }

        var chatRequest = new ChatRequest { Prompt = prompt, SystemPrompt = request.Arg("system") };
        var model = request.Arg("model");
        // An absent or unparseable model value falls back to the keyless overload rather than
        // failing.
        IAsyncEnumerable<string> items = !string.IsNullOrEmpty(model) && ModelKey.TryParse(model, out var modelKey)
            ? _engine.CompleteStreamingAsync(modelKey, chatRequest, ct)
            : _engine.CompleteStreamingAsync(chatRequest, ct);

        await using var work = items.GetAsyncEnumerator(ct);
        while (true)
        {
            string? deltaValue = null;
            CapabilityChunk? fault = null;
            // C# forbids yield return inside a try that has a catch, so a failure is captured into
            // fault here and yielded after the try.
            try
            {
                if (!await work.MoveNextAsync().ConfigureAwait(false))
                {
                    break;
                }
                deltaValue = work.Current;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // A cancellation requested through the caller's token propagates as an exception,
                // so the caller gets neither an Error nor a Done chunk.
                throw;
            }
            catch (Exception ex)
            {
                fault = CapabilityChunk.Error("answer_failed", ex.Message);
            }

            if (fault != null)
            {
                yield return fault;
                yield break;
            }
            // Null and empty strings from the engine are dropped, so callers never receive an
            // empty Delta.
            if (deltaValue != null && deltaValue.Length > 0)
            {
                yield return CapabilityChunk.Delta(deltaValue);
            }
        }

        // Reached only when the engine stream ends normally.
        yield return CapabilityChunk.Done();
    }
}
