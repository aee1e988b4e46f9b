using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GalteVex.V2.UI.Desktop.FileAssociation;

/// <summary>How the gather request resolved, as seen by the client.</summary>
public enum InstanceGatherOutcome
{
    /// <summary>The instance consolidated its unsaved work; the paths are available (possibly empty).</summary>
    Success,
    /// <summary>No instance is serving on that pipe.</summary>
    NoInstance,
    /// <summary>The pipe could not be connected within the timeout.</summary>
    ConnectFailed,
    /// <summary>The instance was reached but the request failed mid-protocol.</summary>
    Failed
}

/// <summary>Outcome of one gather request: the resolution plus the instance's unsaved-work paths.</summary>
/// <param name="Paths">Paths of the consolidated unsaved items, or empty.</param>
public readonly record struct InstanceGatherResult(InstanceGatherOutcome Outcome, IReadOnlyList<string> Paths)
{
    /// <summary>Shared sentinels for the non-success outcomes (no paths).</summary>
    public static readonly InstanceGatherResult NoInstance = new(InstanceGatherOutcome.NoInstance, System.Array.Empty<string>());
    /// <summary>
    /// These are shared instances, and each holds its own empty array.
    /// </summary>
    public static readonly InstanceGatherResult ConnectFailed = new(InstanceGatherOutcome.ConnectFailed, System.Array.Empty<string>());
    public static readonly InstanceGatherResult Failed = new(InstanceGatherOutcome.Failed, System.Array.Empty<string>());
}

/// <summary>
/// Client-side, framework-free half of the single-instance unsaved-work hand-over. Connects to the
/// running instance's named pipe, sends a one-line command, and receives the paths of that
/// instance's unsaved items. Bounded by a timeout: a connect failure resolves to
/// <see cref="InstanceGatherOutcome.ConnectFailed"/>, any later failure to
/// <see cref="InstanceGatherOutcome.Failed"/>, so the caller can degrade instead of hanging.
/// </summary>
public static class InstanceGatherClient
{
    /// <summary>
    /// Connect to <paramref name="pipeName"/>, request a gather, and read the reply. Never throws —
    /// failing to connect within <paramref name="timeout"/> (or cancellation) resolves to
    /// <see cref="InstanceGatherOutcome.ConnectFailed"/> / <see cref="InstanceGatherOutcome.Failed"/>.
    /// </summary>
    public static async Task<InstanceGatherResult> RequestGatherAsync(string pipeName, System.TimeSpan timeout,
        CancellationToken ct = default)
    {
        // The linked source ends the whole exchange, including connect, write and read, when
        // either the caller's token fires or the timeout passes.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeout);

        NamedPipeClientStream? client = null;
        try
        {
            client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // Any connect failure, timeout and caller cancellation included, is reported as
            // ConnectFailed; the NoInstance outcome is never returned here.
            try { await client.ConnectAsync(deadline.Token).ConfigureAwait(false); }
            catch { return InstanceGatherResult.ConnectFailed; }

            var commandBytes = Encoding.UTF8.GetBytes(InstanceGatherServer.GatherCommand + "\n");
            await client.WriteAsync(commandBytes, deadline.Token).ConfigureAwait(false);
            await client.FlushAsync(deadline.Token).ConfigureAwait(false);

            // Read to EOF — the server writes one reply per connection and closes.
            using var ms = new MemoryStream();
            var buf = new byte[4096];
            int n;
            // The read only ends when the server disconnects; a server that never closes the pipe
            // makes this loop run until the deadline, which then gives Failed.
            while ((n = await client.ReadAsync(buf.AsMemory(), deadline.Token).ConfigureAwait(false)) > 0)
            {
                ms.Write(buf, 0, n);
            }

            var reply = JsonSerializer.Deserialize<InstanceGatherServer.GatherReplyPayload>(ms.ToArray());
            // An empty or truncated body throws in Deserialize and is caught below; a JSON null or
            // a missing paths value ends up here, and either way the result is Failed.
            if (reply?.Paths == null)
            {
                return InstanceGatherResult.Failed;
            }
            return new InstanceGatherResult(InstanceGatherOutcome.Success, reply.Paths);
        }
        catch
        {
            return InstanceGatherResult.Failed;
        }
        finally
        {
            try { client?.Dispose(); } catch { /* ignore */ }
        }
    }
}
