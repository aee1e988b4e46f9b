using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalteVex.V2.Core.Security;

namespace GalteVex.V2.Classification;

/// <summary>
/// One <c>.stud</c> file per document. The file name uses the first 16
/// characters of the document id and a hash of the whole id.
/// </summary>
public sealed class FileClassificationStore : IClassificationStore {
	internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) {
		WriteIndented = false,
	};

	private readonly string _dir;
	private readonly string _machineId;
	private readonly SemaphoreSlim _gate = new(1, 1);
	public event EventHandler? Changed;
	public FileClassificationStore(string directory, string machineId) {
		_dir = directory;
		_machineId = machineId;
	}

	public async Task<DocumentClassification?> GetAsync(string documentId, CancellationToken ct = default) {
		// One gate serialises reads and writes within this instance so a read never overlaps a
		// temp-file swap.
		await _gate.WaitAsync(ct).ConfigureAwait(false);
		try {
			return await ReadAsync(await PathForAsync(_dir, documentId, ct).ConfigureAwait(false), ct).ConfigureAwait(false);
		} finally {
			_gate.Release();
		}
	}

	public async Task UpsertAsync(DocumentClassification classification, CancellationToken ct = default) {
		await _gate.WaitAsync(ct).ConfigureAwait(false);
		try {
			Directory.CreateDirectory(_dir);
			byte[] bytes = UserDataProtector.Protect(JsonSerializer.SerializeToUtf8Bytes(classification, JsonOptions), _machineId);
			string path = await PathForAsync(_dir, classification.DocumentId, ct).ConfigureAwait(false);
			string tmp = path + ".tmp";
			await using (FileStream fs = File.Create(tmp))
				await fs.WriteAsync(bytes, ct).ConfigureAwait(false);
			// File.Move with overwrite swaps the fully written temp file into place, so a reader
			// never sees a half-written .stud; a crash before this leaves only the .tmp behind.
			File.Move(tmp, path, overwrite: true);
		} finally {
			_gate.Release();
		}
		// Raised after the gate is released so handlers can call back into the store without
		// deadlocking; not raised if the write throws.
		Changed?.Invoke(this, EventArgs.Empty);
	}

	public async Task RemoveAsync(string documentId, CancellationToken ct = default) {
		bool changed = false;
		await _gate.WaitAsync(ct).ConfigureAwait(false);
		try {
			string path = await PathForAsync(_dir, documentId, ct).ConfigureAwait(false);
			if (File.Exists(path)) {
				// A failed delete is swallowed and leaves changed false, so no Changed notice is
				// raised for it.
				try { File.Delete(path); changed = true; } catch {}
			}
		} finally {
			_gate.Release();
		}
		if (changed) Changed?.Invoke(this, EventArgs.Empty);
	}

	public async Task<IReadOnlyList<DocumentClassification>> ListAsync(CancellationToken ct = default) {
		await _gate.WaitAsync(ct).ConfigureAwait(false);
		try {
			List<DocumentClassification> list = new();
			if (!Directory.Exists(_dir))
				return list;
			foreach (string path in Directory.EnumerateFiles(_dir, "*.stud")) {
				DocumentClassification? c = await ReadAsync(path, ct).ConfigureAwait(false);
				if (c is not null)
					list.Add(c);
			}
			return list;
		} finally {
			_gate.Release();
		}
	}

	internal static async Task<DocumentClassification?> ReadAsync(string path, CancellationToken ct) {
		if (!File.Exists(path))
			return null;
		try {
			byte[] bytes = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
			// Bytes that do not look protected, or fail to unprotect, are parsed as plain JSON.
			if (UserDataProtector.LooksProtected(bytes) && UserDataProtector.TryUnprotect(bytes, out byte[] plain))
				bytes = plain;
			return JsonSerializer.Deserialize<DocumentClassification>(bytes, JsonOptions);
		} catch {
			return null;
		}
	}

	/// <summary>
	/// Ids of 16 characters or more take their first 16 characters and a hash of the whole id
	/// (case-insensitive, as ids are), so ids sharing their first 16 characters keep files of their own.
	/// Shorter ids are used whole, for example "abc" gives "abc.stud".
	/// </summary>
	public static string FileStem(string documentId)
		=> documentId.Length >= 16 ? documentId[..16] + "-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(documentId.ToUpperInvariant()))) : documentId;

	/// <summary>
	/// The document's file in <paramref name="dir"/>. A file written under the first 16 characters
	/// alone, before the hash was added, is kept in use while it holds this id and no hashed file exists.
	/// </summary>
	internal static async Task<string> PathForAsync(string dir, string documentId, CancellationToken ct) {
		string path = Path.Combine(dir, FileStem(documentId) + ".stud");
		string old = Path.Combine(dir, documentId[..Math.Min(16, documentId.Length)] + ".stud");
		return !File.Exists(path) && string.Equals((await ReadAsync(old, ct).ConfigureAwait(false))?.DocumentId, documentId, StringComparison.OrdinalIgnoreCase) ? old : path;
	}
}
