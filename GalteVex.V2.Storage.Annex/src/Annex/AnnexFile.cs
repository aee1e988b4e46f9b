using System.Text.Json;
using GalteVex.V2.Core.Security;
using GalteVex.V2.Core.Storage;

namespace GalteVex.V2.Storage.Annex;

/// <summary>Where each app's annex lives (<c>{Root}/annex-&lt;appId&gt;.json</c>) and how it is read.</summary>
public static class AnnexFile
{
    public const string Prefix = "annex-", Extension = ".json";

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string Dir(ISharedStorage storage) => storage.Root;

    public static string PathFor(ISharedStorage storage, string appId) =>
        System.IO.Path.Combine(Dir(storage), Prefix + appId + Extension);

    /// <summary>
    /// Path → entry, ignoring case; empty when the file does not exist. Throws when the file is
    /// protected under another machine id or is not an annex.
    /// </summary>
    public static Dictionary<string, AnnexEntry> Load(string path)
    {
        var result = new Dictionary<string, AnnexEntry>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(path)) return result;
        var bytes = File.ReadAllBytes(path);
        if (UserDataProtector.LooksProtected(bytes)) bytes = UserDataProtector.Unprotect(bytes);
        foreach (var (key, entry) in JsonSerializer.Deserialize<Dictionary<string, AnnexEntry>>(bytes, Json) ?? [])
            result[key] = entry;
        return result;
    }
}
