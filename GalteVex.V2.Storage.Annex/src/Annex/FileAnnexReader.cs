using GalteVex.V2.Core.Storage;

namespace GalteVex.V2.Storage.Annex;

/// <summary>
/// <see cref="IAnnexReader"/> over the annex files in <see cref="AnnexFile.Dir"/>. Reading needs
/// this machine's id to be known to <c>UserDataProtector</c> (the recorder or the user-data cipher
/// makes it so); an annex that cannot be read yields no entries.
/// </summary>
public sealed class FileAnnexReader : IAnnexReader
{
    private readonly ISharedStorage _storage;

    public FileAnnexReader(ISharedStorage storage) => _storage = storage;

    public IReadOnlyList<string> KnownAppIds()
    {
        var dir = AnnexFile.Dir(_storage);
        if (!Directory.Exists(dir)) return [];
        return Directory.EnumerateFiles(dir, AnnexFile.Prefix + "*" + AnnexFile.Extension)
            .Select(f => Path.GetFileNameWithoutExtension(f)[AnnexFile.Prefix.Length..])
            .Where(id => id.Length > 0)
            .Order(StringComparer.Ordinal)
            .ToList();
    }

    public IReadOnlyList<AnnexEntry> Read(string appId)
    {
        try { return AnnexFile.Load(AnnexFile.PathFor(_storage, appId)).Values.ToList(); }
        catch { return []; }
    }

    public IReadOnlyDictionary<string, IReadOnlyList<AnnexEntry>> ReadAll() =>
        KnownAppIds().ToDictionary(id => id, Read, StringComparer.OrdinalIgnoreCase);
}
