using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.UI.Desktop.FileAssociation;

/// <summary>
/// App side of the single-instance hand-over: a background loop serving
/// <see cref="InstanceGatherClient"/> requests. A request makes the instance pack its unsaved work
/// (via the supplied <c>collectPathsAsync</c> delegate) and reply with the resulting paths so the
/// requesting instance can restore it. The first successful gather also fires <c>onGathered</c>,
/// after which the loop ends.
/// </summary>
public sealed class InstanceGatherServer : System.IDisposable
{
    /// <summary>Command token sent by the client to request a gather.</summary>
    public const string GatherCommand = "gather";

    private readonly string _pipeName;
    private readonly System.Func<System.Threading.Tasks.Task<IReadOnlyList<string>>> _collectPathsAsync;
    private readonly System.Action _onGathered;
    private readonly ILogger? _log;
    private readonly System.Threading.CancellationTokenSource _cts = new();
    private int _gathered; // 0/1; Interlocked — the exit callback fires at most once per instance
    private int _disposed;

    private InstanceGatherServer(string pipeName, System.Func<System.Threading.Tasks.Task<IReadOnlyList<string>>> collectPathsAsync,
        System.Action onGathered, ILogger? log)
    {
        _pipeName = pipeName; _collectPathsAsync = collectPathsAsync; _onGathered = onGathered; _log = log;
    }

    /// <summary>
    /// Start serving on a background loop. <paramref name="collectPathsAsync"/> consolidates the live
    /// unsaved state and returns its paths (possibly empty);
    /// <paramref name="onGathered"/> runs once — from a thread-pool thread, NOT the Avalonia UI
    /// thread — after the first successful gather.
    /// </summary>
    public static InstanceGatherServer Start(string pipeName,
        System.Func<System.Threading.Tasks.Task<IReadOnlyList<string>>> collectPathsAsync,
        System.Action onGathered, ILogger? log = null)
    {
        var server = new InstanceGatherServer(pipeName, collectPathsAsync, onGathered, log);
        // The loop runs on the thread pool, so Start returns at once and never waits for a client
        // to connect.
        _ = System.Threading.Tasks.Task.Run(() => server.ServerLoopAsync(server._cts.Token));
        return server;
    }

    private async System.Threading.Tasks.Task ServerLoopAsync(System.Threading.CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // maxNumberOfServerInstances 1: only one client at a time can hold this pipe, and
                // a second server with the same name fails to open, which is why each instance
                // gets its own pid-qualified name.
                using var server = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(ct).ConfigureAwait(false);

                // Anything other than the exact gather token, including an empty line from a
                // client that connected and closed, drops the connection and waits for the next
                // client.
                if (!string.Equals(await ReadLineAsync(server, ct).ConfigureAwait(false), GatherCommand,
                        System.StringComparison.Ordinal))
                {
                    continue;
                }

                // Serve — a collection failure still gets a (possibly empty) reply so the client
                // moves on rather than timing out.
                IReadOnlyList<string> paths;
                // A null result from the delegate is treated the same as no paths, so the reply is
                // always a JSON object with a paths array.
                try { paths = (await _collectPathsAsync().ConfigureAwait(false)) ?? System.Array.Empty<string>(); }
                catch (System.Exception ex)
                {
                    _log?.LogWarning(ex, "[Instance.Gather] collecting hand-over paths failed — replying empty");
                    paths = System.Array.Empty<string>();
                }

                var replyBytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                    new GatherReplyPayload { Paths = new List<string>(paths) });
                await server.WriteAsync(replyBytes, ct).ConfigureAwait(false);
                await server.FlushAsync(ct).ConfigureAwait(false);
                // Waiting for the drain before Disconnect keeps the reply from being discarded
                // before the client has read it; the client reads until end of stream, so
                // Disconnect is what ends its read.
                try { server.WaitForPipeDrain(); } catch { /* best-effort */ }
                try { server.Disconnect(); } catch { /* best-effort */ }

                // Exchange returns the old value, so only the first gather to get here runs the
                // callback, even if Dispose or another path races with it.
                if (System.Threading.Interlocked.Exchange(ref _gathered, 1) == 0)
                {
                    try { _onGathered(); } catch (System.Exception ex) { _log?.LogWarning(ex, "[Instance.Gather] exit callback failed"); }
                    break; // this instance is going away anyway
                }
                break; // one gather is all this instance does
            }
            catch (System.OperationCanceledException) { break; }
            catch (System.Exception ex)
            {
                // The pipe iteration failed — retry while the loop lives.
                _log?.LogDebug(ex, "[Instance.Gather] pipe server iteration failed — retrying");
                // If the delay is cancelled, the catch ends the loop instead of going round again
                // on a cancelled token.
                try { await System.Threading.Tasks.Task.Delay(250, ct).ConfigureAwait(false); } catch { break; }
            }
        }
    }

    private static async System.Threading.Tasks.Task<string?> ReadLineAsync(System.IO.Stream stream,
        System.Threading.CancellationToken ct)
    {
        var bytes = new List<byte>(32);
        var one = new byte[1];
        // The 256-byte cap keeps a client that never sends a newline from growing this buffer
        // without limit; on reaching it, the partial text is compared as it is.
        while (bytes.Count < 256)
        {
            var n = await stream.ReadAsync(one.AsMemory(0, 1), ct).ConfigureAwait(false);
            if (n <= 0 || one[0] == (byte)'\n') break;
            bytes.Add(one[0]);
        }
        // Trim also removes a trailing carriage return, so a client that sends CRLF still matches
        // the command.
        return Encoding.UTF8.GetString(bytes.ToArray()).Trim();
    }

    public void Dispose()
    {
        // Only the first Dispose call cancels the token source; later calls return at once, so it
        // is never disposed twice.
        if (System.Threading.Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try { _cts.Cancel(); } catch { /* ignore */ }
        try { _cts.Dispose(); } catch { /* ignore */ }
    }

    /// <summary>Reply body: the paths of the unsaved items the instance consolidated.</summary>
    internal sealed class GatherReplyPayload
    {
        [JsonPropertyName("paths")] public List<string> Paths { get; set; } = new();
    }
}
