using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using GalteVex.V2.Core.Security;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Core.Telemetry;

namespace GalteVex.V2.Telemetry.InstallId;

/// <summary>
/// Gives a salted hash of the OS machine id, or of a random id stored on disk when no OS id can be
/// read.
/// </summary>
public sealed class FileBackedMachineIdProvider : IMachineIdProvider
{
	// Prepended to every raw id before hashing so the result differs from any
	// other hash of the same raw OS identifier.
	private const string Salt = "GalteVex.v2.machine-id.v1";

	public FileBackedMachineIdProvider(ISharedStorage storage)
	{
		(string? raw, bool osDerived) = ReadOsId();
		// A blank OS id falls back to the stored random id, and IsOsDerived then reports false.
		if (string.IsNullOrWhiteSpace(raw))
		{
			raw = ReadOrCreateFallbackGuid(storage);
			osDerived = false;
		}
		IsOsDerived = osDerived;
		MachineId = Hash(raw!);
		// The protector learns the id here, so user data from an earlier run decrypts.
		UserDataProtector.Remember(MachineId);
	}

	public string MachineId { get; }
	public bool IsOsDerived { get; }

	/// <summary>
	/// The hash takes the first 32 hex characters, which is 128 of the 256 SHA-256 bits, in lower
	/// case. The raw id is trimmed first so trailing newlines do not change it.
	/// </summary>
	private static string Hash(string raw) =>
		Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Salt + "\n" + raw.Trim())))
			.ToLowerInvariant().Substring(0, 32);

	private static (string? raw, bool osDerived) ReadOsId()
	{
		try
		{
			// The OperatingSystem checks double as platform guards for CA1416.
			if (OperatingSystem.IsWindows())
			{
				using Microsoft.Win32.RegistryKey? key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
				string? guid = key?.GetValue("MachineGuid") as string;
				if (!string.IsNullOrEmpty(guid)) return (guid, true);
			}
			else if (OperatingSystem.IsMacOS())
			{
				string? platformUuid = TryReadMacPlatformUuid();
				if (!string.IsNullOrWhiteSpace(platformUuid)) return (platformUuid, true);
			}
			else if (OperatingSystem.IsLinux())
			{
				// Files are tried in this order and the first non-empty one wins.
				string[] machineIdFiles = { "/etc/machine-id", "/var/lib/dbus/machine-id" };
				foreach (string f in machineIdFiles)
				{
					if (File.Exists(f))
					{
						string trimmed = File.ReadAllText(f).Trim();
						if (trimmed.Length > 0) return (trimmed, true);
					}
				}
			}
		}
		catch { /* fall through to the fallback file */ }
		return (null, false);
	}

	// ioreg prints IOPlatformUUID for the platform expert device; the regex
	// below picks the value out of its output.
	private static string? TryReadMacPlatformUuid()
	{
		try
		{
			var psi = new ProcessStartInfo
			{
				FileName = "ioreg",
				Arguments = "-rd1 -c IOPlatformExpertDevice",
				RedirectStandardOutput = true,
				UseShellExecute = false,
				CreateNoWindow = true,
			};
			using Process? process = Process.Start(psi);
			if (process is null) return null;
			// Output is read to the end before waiting, so a full pipe cannot block the child. The
			// 3-second limit starts only after the output closes.
			string output = process.StandardOutput.ReadToEnd();
			if (!process.WaitForExit(3000)) { try { process.Kill(); } catch { /* already gone */ } return null; }
			Match m = Regex.Match(output, "\"IOPlatformUUID\"\\s*=\\s*\"([^\"]+)\"");
			return m.Success ? m.Groups[1].Value : null;
		}
		catch { return null; }
	}

	private static string ReadOrCreateFallbackGuid(ISharedStorage storage)
	{
		string metaDir = storage.Ensure(Path.Combine(storage.UserData, "telemetry"));
		string path = Path.Combine(metaDir, "machine.json");
		string legacy = Path.Combine(storage.Telemetry, "machine.json");
		// Copy a file left in the older telemetry folder once.
		if (!File.Exists(path) && File.Exists(legacy) && !string.Equals(path, legacy, StringComparison.OrdinalIgnoreCase))
		{
			try { File.Copy(legacy, path); } catch { /* best effort */ }
		}
		if (File.Exists(path))
		{
			try
			{
				MachineIdFile? existing = JsonSerializer.Deserialize<MachineIdFile>(File.ReadAllText(path));
				if (existing is not null && !string.IsNullOrWhiteSpace(existing.FallbackId))
					return existing.FallbackId;
			}
			catch { /* fall through and issue a fresh id */ }
		}

		var fresh = new MachineIdFile { FallbackId = Guid.NewGuid().ToString("N"), CreatedUtc = DateTime.UtcNow };
		// Even if the write fails, the id is still returned; a later run that cannot read it will
		// create a different id.
		try { File.WriteAllText(path, JsonSerializer.Serialize(fresh)); } catch { /* best effort; the id still holds for this run */ }
		return fresh.FallbackId;
	}

	private sealed class MachineIdFile
	{
		public string FallbackId { get; set; } = string.Empty;
		public DateTime CreatedUtc { get; set; }
	}
}
