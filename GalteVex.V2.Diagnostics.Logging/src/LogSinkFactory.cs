using GalteVex.V2.Core.Diagnostics;
using GalteVex.V2.Core.Storage;
using System.IO.Compression;

namespace GalteVex.V2.Diagnostics.Logging;

/// <summary>Concrete <see cref="ILogSinkFactory"/>; <see cref="ExportDiagnosticsAsync"/> zips the logs folder into a file under the storage root.</summary>
public sealed class LogSinkFactory(ISharedStorage storage) : ILogSinkFactory
{
    private readonly ISharedStorage _storage = storage;

    /// <summary>
    /// This is the sink template, not a real file; the actual names carry the date.
    /// </summary>
    public string GetLogFilePath(string appId) =>
        Path.Combine(_storage.LogsForToday, $"{appId}-.log");

    public Task RevealLogsFolderAsync()
    {
        var dir = Path.Combine(_storage.Root, "logs");
        Directory.CreateDirectory(dir);
        return Task.CompletedTask;
    }

    public Task<string> ExportDiagnosticsAsync(int days = 7, CancellationToken ct = default)
    {
        var dir = Path.Combine(_storage.Root, "logs");
        Directory.CreateDirectory(dir);
        var zipPath = Path.Combine(_storage.Root, $"diagnostics-{DateTime.UtcNow:yyyyMMddTHHmmssZ}.zip");
        // Two exports in the same second share a name, and creating the zip throws if the file
        // exists.
        if (File.Exists(zipPath)) File.Delete(zipPath);
        // The zip is written under Root, outside the logs folder, so it never contains itself.
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                var name = Path.GetRelativePath(dir, file).Replace(Path.DirectorySeparatorChar, '/');
                using var src = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var dst = zip.CreateEntry(name).Open();
                src.CopyTo(dst);
            }
        }
        return Task.FromResult(zipPath);
    }
}
