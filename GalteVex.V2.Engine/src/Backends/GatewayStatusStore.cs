using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalteVex.V2.Core.Storage;

namespace GalteVex.V2.Engine.Backends;

/// <summary>
/// Shared-drive status file for the gateway (<c>gateway-status.json</c> under
/// shared-storage root).
/// </summary>
public static class GatewayStatusStore
{
    /// <summary>
    /// Web defaults read camelCase names case-insensitively, matching what WriteOpts produces.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOpts = new(JsonSerializerDefaults.Web);
    private static readonly JsonSerializerOptions WriteOpts = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    private static string StatusPath(ISharedStorage storage) => System.IO.Path.Combine(storage.Root, "gateway-status.json");

    /// <summary>Atomic write (temp file + replace), so a concurrent reader never sees a torn file.</summary>
    public static async Task WriteAsync(ISharedStorage storage, GatewayStatusSnapshot snapshot, CancellationToken ct = default)
    {
        string path = StatusPath(storage), tmp = path + ".tmp";
        // The stream is closed before the swap, since the temp file cannot be replaced or moved
        // while still open.
        await using (var fs = File.Create(tmp))
            await JsonSerializer.SerializeAsync(fs, snapshot, WriteOpts, ct).ConfigureAwait(false);
        // File.Replace needs an existing destination and File.Move fails if one exists, so the
        // branch picks the call that fits; a file appearing between the check and the move makes
        // the move throw.
        if (File.Exists(path))
            File.Replace(tmp, path, null);
        else
            File.Move(tmp, path);
    }

    /// <summary>Null if the status file does not exist (or the file is unreadable/corrupt).</summary>
    public static GatewayStatusSnapshot? Read(ISharedStorage storage)
    {
        string path = StatusPath(storage);
        // Missing file is the normal no-status case, answered without raising an exception.
        if (!File.Exists(path)) return null;
        try
        {
            using var fs = File.OpenRead(path);
            return JsonSerializer.Deserialize<GatewayStatusSnapshot>(fs, ReadOpts);
        }
        catch { return null; }
    }
}
