using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalteVex.V2.Core.Storage;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.UI.Desktop.FileAssociation;

/// <summary>One live-or-stale instance registry entry, as seen by the client.</summary>
public sealed record InstanceInfo(int Pid, string PipeName, string FilePath);

/// <summary>
/// Instance registry for the single-instance unsaved-work gather: one file per running instance,
/// <c>{root}/instances/{appId}/{pid}.json</c>, carrying the PID and its gather pipe name. Clients
/// enumerate this to find the instance that should give the unsaved work. PID reuse is the accepted
/// risk: malformed entries are pruned when seen, and stale ones can be removed by the caller.
/// Framework-free (no UI references); registration/unregistration and pruning are best-effort.
/// </summary>
public sealed class InstanceRegistry
{
    private readonly string _appId;
    private readonly ISharedStorage _storage;
    private readonly ILogger? _log;
    private readonly int _pid;

    /// <param name="pid">Explicit pid for tests; null → this process.</param>
    public InstanceRegistry(string appId, ISharedStorage storage, ILogger? log = null, int? pid = null)
    {
        _appId = appId;
        _storage = storage;
        _log = log;
        // pid 0 or lower is never written by this process in practice, but entries with such a pid
        // are treated as malformed and deleted by EnumerateOtherInstances.
        _pid = pid ?? Environment.ProcessId;
    }

    /// <summary>
    /// The gather pipe name convention — pid-qualified so multiple instances each get their own
    /// pipe instead of colliding on one pipe name.
    /// </summary>
    public static string PipeNameFor(string appId, int pid) => $"GalteVex.v2.{appId}.gather.{pid}";

    private string DirectoryPath => Path.Combine(_storage.Root, "instances", _appId);
    private string OwnFilePath => Path.Combine(DirectoryPath, _pid + ".json");

    /// <summary>
    /// Write this process' registry entry (pid + gather pipe name). Returns the written
    /// <see cref="InstanceInfo"/>, or null when the registry is unavailable (logged).
    /// </summary>
    public InstanceInfo? RegisterCurrentInstance(string pipeName)
    {
        try
        {
            _storage.Ensure(DirectoryPath);
            var entry = new RegistryEntry { Pid = _pid, PipeName = pipeName };
            // WriteAllText replaces any existing file for this pid, so a reused pid overwrites the
            // old entry rather than adding a second one.
            File.WriteAllText(OwnFilePath, JsonSerializer.Serialize(entry));
            return new InstanceInfo(_pid, pipeName, OwnFilePath);
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "[Instance.Gather] couldn't register instance {Pid} in the {AppId} registry", _pid, _appId);
            return null;
        }
    }

    /// <summary>Best-effort removal of this process' entry on clean exit.</summary>
    public void UnregisterCurrentInstance()
    {
        // File.Delete does not throw when the file is already gone, so calling this twice or
        // before registering does nothing.
        try { File.Delete(OwnFilePath); } catch { /* ignore */ }
    }

    /// <summary>
    /// Every OTHER entry (this pid excluded); malformed entries are pruned as seen.
    /// <see cref="RemoveStale"/> is how a caller cleans an entry found to be stale.
    /// </summary>
    public IReadOnlyList<InstanceInfo> EnumerateOtherInstances()
    {
        var result = new List<InstanceInfo>();
        try
        {
            if (!Directory.Exists(DirectoryPath))
            {
                return result;
            }

            // GetFiles returns a snapshot; a file deleted by another instance during the loop
            // makes ReadAllText throw, and the catch then tries to delete it.
            foreach (var file in Directory.GetFiles(DirectoryPath, "*.json"))
            {
                try
                {
                    var entry = JsonSerializer.Deserialize<RegistryEntry>(File.ReadAllText(file));
                    // Entries that parse but lack a positive pid or a pipe name are deleted from
                    // disk, not just skipped, so every caller that enumerates also cleans up.
                    if (entry == null || entry.Pid <= 0 || string.IsNullOrWhiteSpace(entry.PipeName))
                    {
                        try { File.Delete(file); } catch { /* ignore */ }
                        continue;
                    }
                    // This process' own entry is skipped, never deleted, so it stays registered.
                    if (entry.Pid == _pid)
                    {
                        continue;
                    }
                    result.Add(new InstanceInfo(entry.Pid, entry.PipeName, file));
                }
                catch
                {
                    // An unreadable or locked file is also deleted here, so one that is still
                    // being written by another instance can be removed.
                    try { File.Delete(file); } catch { /* ignore */ } // malformed → prune
                }
            }
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "[Instance.Gather] {AppId} instance registry enumeration failed", _appId);
        }
        return result;
    }

    /// <summary>Best-effort removal of a stale entry.</summary>
    public void RemoveStale(InstanceInfo info)
    {
        try
        {
            File.Delete(info.FilePath);
            _log?.LogInformation("[Instance.Gather] removed stale {AppId} instance entry {Pid}", _appId, info.Pid);
        }
        catch { /* ignore */ }
    }

    /// <summary>On-disk shape: <c>{"pid": N, "pipeName": "..."}</c>.</summary>
    private sealed class RegistryEntry
    {
        [JsonPropertyName("pid")] public int Pid { get; set; }
        [JsonPropertyName("pipeName")] public string? PipeName { get; set; }
    }
}
