/*
 * Keeps one catalog of user-defined aspect definitions and rejected promotion ids, loaded from
 * disk once and then served from an in-memory copy. Every public method waits on the same
 * semaphore, gets the catalog through LoadLocked, and, when it changes something, writes the whole
 * catalog back through SaveLocked. Changed is raised after the gate is released, and only when a
 * write happened, so handlers can call back into the store without deadlocking.
 */
using System.Text.Json;
using GalteVex.V2.Core.Security;
using GalteVex.V2.Core.Storage;

namespace GalteVex.V2.Classification;

/// <summary>
/// Single encrypted catalog file, <c>attributes/aspect-catalog.stud</c> under the
/// user data corpus. The whole catalog — named aspects and rejected promotions — is
/// one blob: always loaded and saved together.
/// </summary>
public sealed class FileUserAspectCatalogStore : IUserAspectCatalogStore {
	/// <summary>
	/// Serialized with web defaults, so property names are camelCase on disk.
	/// </summary>
	sealed class StoreDto {
		public int Version { get; set; } = FileUserAspectCatalogStore.Version;
		public List<DefinitionDto> Definitions { get; set; } = new();
		public List<string> RejectedPromotions { get; set; } = new();
	}

	private const int Version = 1;
	private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);
	private readonly string _path;
	private readonly IUserDataCipher _cipher;
	/// <summary>
	/// Cached catalog; once set it is returned as is and the file is not read again by this
	/// instance.
	/// </summary>
	private StoreDto? _dto;
	private readonly SemaphoreSlim _gate = new(1, 1);
	public event EventHandler? Changed;
	public FileUserAspectCatalogStore(ISharedStorage storage, IUserDataCipher cipher) {
		_path = Path.Combine(storage.UserDataCorpus, "attributes", "aspect-catalog.stud");
		_cipher = cipher;
	}

	public async Task<IReadOnlyList<UserAspectDefinition>> ListAsync(CancellationToken ct = default) {
		await _gate.WaitAsync(ct).ConfigureAwait(false);
		try {
			// Each call builds a new list of new definition objects, so callers cannot reorder or
			// extend the cached list.
			return LoadLocked().Definitions.Select(d => d.ToDefinition()).ToList();
		} finally {
			_gate.Release();
		}
	}

	public async Task<IReadOnlyList<ClassificationAspect>> EnabledAspectsAsync(string mediaKind, CancellationToken ct = default) {
		await _gate.WaitAsync(ct).ConfigureAwait(false);
		try {
			return LoadLocked().Definitions
				.Where(d => d.Enabled && string.Equals(d.MediaKind, mediaKind, StringComparison.OrdinalIgnoreCase))
				.Select(d => d.ToDefinition().Aspect)
				.ToList();
		} finally {
			_gate.Release();
		}
	}

	public async Task UpsertAsync(UserAspectDefinition definition, CancellationToken ct = default) {
		ArgumentNullException.ThrowIfNull(definition);
		await _gate.WaitAsync(ct).ConfigureAwait(false);
		try {
			StoreDto catalog = LoadLocked();
			// Definitions are keyed by id plus media kind, both case-insensitive; the same id
			// under another media kind stays a separate entry, and the replacement is appended at
			// the end.
			catalog.Definitions.RemoveAll(d =>
				string.Equals(d.Id, definition.Aspect.Id, StringComparison.OrdinalIgnoreCase) &&
				string.Equals(d.MediaKind, definition.MediaKind, StringComparison.OrdinalIgnoreCase));
			catalog.Definitions.Add(DefinitionDto.From(definition));
			SaveLocked(catalog);
		} finally {
			_gate.Release();
		}
		Changed?.Invoke(this, EventArgs.Empty);
	}

	public async Task RemoveAsync(string aspectId, string mediaKind, CancellationToken ct = default) {
		await _gate.WaitAsync(ct).ConfigureAwait(false);
		try {
			StoreDto catalog = LoadLocked();
			// When nothing matches, the early return skips both the save and the Changed event.
			if (catalog.Definitions.RemoveAll(d =>
				string.Equals(d.Id, aspectId, StringComparison.OrdinalIgnoreCase) &&
				string.Equals(d.MediaKind, mediaKind, StringComparison.OrdinalIgnoreCase)) == 0)
				return;
			SaveLocked(catalog);
		} finally {
			_gate.Release();
		}
		Changed?.Invoke(this, EventArgs.Empty);
	}

	public async Task<IReadOnlyList<string>> RejectedPromotionsAsync(CancellationToken ct = default) {
		await _gate.WaitAsync(ct).ConfigureAwait(false);
		try {
			return LoadLocked().RejectedPromotions.ToList();
		} finally {
			_gate.Release();
		}
	}

	public async Task RejectPromotionAsync(string aspectId, CancellationToken ct = default) {
		// Blank ids are dropped before the lock is taken.
		if (string.IsNullOrWhiteSpace(aspectId))
			return;
		await _gate.WaitAsync(ct).ConfigureAwait(false);
		try {
			StoreDto catalog = LoadLocked();
			// A case-insensitive duplicate is not added again and raises no event.
			if (catalog.RejectedPromotions.Contains(aspectId, StringComparer.OrdinalIgnoreCase))
				return;
			catalog.RejectedPromotions.Add(aspectId);
			SaveLocked(catalog);
		} finally {
			_gate.Release();
		}
		Changed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Callers must hold _gate. Content that does not look encrypted is parsed as plain JSON; a
	/// file holding JSON null, a missing file, or unparseable JSON all yield a new empty catalog
	/// that is cached.
	/// </summary>
	private StoreDto LoadLocked() {
		if (_dto is not null)
			return _dto;
		try {
			if (File.Exists(_path)) {
				byte[] bytes = File.ReadAllBytes(_path);
				if (_cipher.LooksEncrypted(bytes))
					bytes = _cipher.Decrypt(bytes);
				if (JsonSerializer.Deserialize<StoreDto>(bytes, JsonOpts) is { } dto)
					return _dto = dto;
			}
		} catch (JsonException) {
			// Unparseable content is treated as empty rather than fatal; the next save rewrites the file.
			// Read and decryption errors propagate so nothing is cached and the next call retries.
		}
		return _dto = new StoreDto { Version = Version };
	}

	private void SaveLocked(StoreDto dto) {
		_dto = dto;
		Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
		// Saving always encrypts, so a catalog read as plain JSON is stored encrypted from its
		// next change.
		byte[] data = _cipher.Encrypt(JsonSerializer.SerializeToUtf8Bytes(dto, JsonOpts));
		// Writing to a temporary file and then moving it over the catalog means the catalog file
		// is only replaced once the new bytes are fully written.
		string tmp = _path + ".tmp";
		File.WriteAllBytes(tmp, data);
		File.Move(tmp, _path, overwrite: true);
	}

	private sealed record DefinitionDto(
		string Id, string DisplayName, AspectKind Kind, List<string> Choices,
		string? Description, string MediaKind, UserAspectOrigin Origin, DateTimeOffset CreatedUtc, bool Enabled) {
		/// <summary>
		/// Choices are copied into a new list, so the stored record does not share the caller's
		/// collection.
		/// </summary>
		public static DefinitionDto From(UserAspectDefinition d) => new(
			d.Aspect.Id, d.Aspect.DisplayName, d.Aspect.Kind, d.Aspect.Choices.ToList(),
			d.Aspect.Description, d.MediaKind, d.Origin, d.CreatedUtc, d.Enabled);

		public UserAspectDefinition ToDefinition() => new(
			new ClassificationAspect(Id, DisplayName, Kind, Choices, Description),
			MediaKind, Origin, CreatedUtc, Enabled);
	}
}
