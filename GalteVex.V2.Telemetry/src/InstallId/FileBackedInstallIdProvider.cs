using System;
using System.IO;
using System.Text.Json;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Core.Telemetry;

namespace GalteVex.V2.Telemetry.InstallId;

/// <summary>
/// Keeps one random install id per user profile and combines it with an optional platform store id.
/// </summary>
public sealed class FileBackedInstallIdProvider : IInstallIdProvider
{
	private readonly string _path;
	private readonly InstallIdFile _file;

	public FileBackedInstallIdProvider(ISharedStorage storage, string platformStoreId)
	{
		// The id lives under user data; a file left in the older telemetry
		// folder is copied over once.
		string metaDir = storage.Ensure(Path.Combine(storage.UserData, "telemetry"));
		_path = Path.Combine(metaDir, "install.json");
		// Migration runs before Load so that a copied legacy file is read instead of a new id
		// being created.
		MigrateIfNeeded(Path.Combine(storage.Telemetry, "install.json"), _path);
		_file = Load(_path);
		PlatformStoreId = string.IsNullOrWhiteSpace(platformStoreId) ? null : platformStoreId;
		// For example, "abc" plus store id "9N1" gives "abc+9N1"; a blank store id leaves the
		// generic id alone.
		CombinedId = PlatformStoreId is null ? GenericId : GenericId + "+" + PlatformStoreId;
	}

	private static void MigrateIfNeeded(string legacy, string current)
	{
		// Copy rather than move; the legacy file is left in place.
		if (string.Equals(legacy, current, StringComparison.OrdinalIgnoreCase)) return;
		if (File.Exists(current)) return;
		if (!File.Exists(legacy)) { return; }
		try { File.Copy(legacy, current); } catch { /* best effort; Load issues a fresh id */ }
	}

	public string GenericId => _file.GenericId;
	public string? PlatformStoreId { get; }
	public string CombinedId { get; }

	/// <summary>
	/// An unreadable file or a blank id is replaced by a new one. A failed write here throws out of
	/// the constructor.
	/// </summary>
	private static InstallIdFile Load(string path)
	{
		if (File.Exists(path))
		{
			try
			{
				InstallIdFile? existing = JsonSerializer.Deserialize<InstallIdFile>(File.ReadAllText(path));
				if (existing is not null && !string.IsNullOrWhiteSpace(existing.GenericId))
					return existing;
			}
			catch { /* fall through and issue a fresh id */ }
		}

		// Format "N" gives 32 hex digits with no hyphens.
		var fresh = new InstallIdFile { GenericId = Guid.NewGuid().ToString("N"), CreatedUtc = DateTime.UtcNow };
		File.WriteAllText(path, JsonSerializer.Serialize(fresh));
		return fresh;
	}

	private sealed class InstallIdFile
	{
		public string GenericId { get; set; } = string.Empty;
		public DateTime CreatedUtc { get; set; }
	}
}
