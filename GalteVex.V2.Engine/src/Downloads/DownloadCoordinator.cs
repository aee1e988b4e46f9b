using System.Security.Cryptography;
using System.Text;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Storage;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Engine.Downloads;

/// <summary>
/// Download claims as exclusively opened lock files under the shared locks folder: the OS lets go
/// of a claim when its holder ends, even when it crashes.
/// </summary>
public sealed class DownloadCoordinator : IDownloadCoordinator
{
    private readonly ISharedStorage _storage;
    private readonly ILogger<DownloadCoordinator>? _log;

    public DownloadCoordinator(ISharedStorage storage, ILogger<DownloadCoordinator>? log = null)
    {
        _storage = storage;
        _log = log;
    }

    public IDisposable? TryBegin(ModelKey key)
    {
        try
        {
            return new FileStream(LockPath(key), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
        }
        catch (IOException)
        {
            _log?.LogInformation("Download of {Key} is already in progress elsewhere.", key);
            return null;
        }
    }

    public bool IsInProgress(ModelKey key)
    {
        using var claim = TryBegin(key);
        return claim is null;
    }

    private string LockPath(ModelKey key)
    {
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key.ToString())))[..16];
        return Path.Combine(_storage.Ensure(_storage.Locks), $"download-{hash}.lock");
    }
}
