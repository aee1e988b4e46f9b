/*
 * Keeps imported assistant characters under a characters folder in shared storage, one subfolder
 * per character named by a hashed id and described by a character.json manifest. Each import
 * copies its sources into that subfolder, writes the manifest and calls Refresh, which rebuilds
 * the in-memory Characters list from every manifest on disk. Folders import as frame packs or
 * ClippyJs characters, .glb and .gltf files as renderable 3D avatars, and .exe and .acs files are
 * stored but marked unrenderable. ImportFolder and ImportFile report failures as an unsuccessful
 * AssistantImportResult rather than throwing.
 */
using System.Security.Cryptography;
using System.Text.Json;
using GalteVex.V2.Core.Storage;

namespace GalteVex.V2.Assistant;

/// <summary>
/// Where imported characters live: <c>{shared}/assistant/characters/{id}/</c> with a
/// <c>character.json</c> manifest. Import copies file contents rather than referencing the
/// source, so packs stay usable after the original folder moves or is deleted.
/// </summary>
public sealed class AssistantCharacterStore
{
    private readonly string _root;
    private readonly List<AssistantCharacter> _characters = new();

    /// <summary>
    /// Exposes the live list, so callers see its contents change whenever Refresh runs.
    /// </summary>
    public IReadOnlyList<AssistantCharacter> Characters => _characters;

    public AssistantCharacterStore(ISharedStorage storage)
    {
        _root = storage.Ensure(Path.Combine(storage.Root, "assistant", "characters"));
        // Existing manifests are read at construction, so Characters is filled before any import.
        Refresh();
    }

    public void Refresh()
    {
        _characters.Clear();
        // AllDirectories makes a character.json at any depth count, and each manifest found adds
        // one entry.
        foreach (string manifest in Directory.EnumerateFiles(_root, "character.json", SearchOption.AllDirectories))
        {
            try
            {
                var c = JsonSerializer.Deserialize<AssistantCharacter>(File.ReadAllText(manifest));
                if (c is not null) _characters.Add(c);
            }
            catch { /* skip a corrupt manifest rather than failing the whole listing */ }
        }
    }

    /// <summary>
    /// Imports a folder in either format: a frame pack or a clippy.js character folder.
    /// </summary>
    public AssistantImportResult ImportFolder(string source)
    {
        try
        {
            // A folder that isn't a frame pack is read as ClippyJs; if that read throws, its
            // message comes back in a failed result.
            return FramePackCharacterReader.LooksLikeFramePack(source)
                ? ImportFramePack(source)
                : ImportClippy(source);
        }
        catch (Exception ex)
        {
            return new AssistantImportResult(false, ex.Message, null);
        }
    }

    private AssistantImportResult ImportClippy(string source)
    {
        var definition = ClippyJsCharacterReader.Read(source);
        // The id hashes the name with the full source path, so re-importing the same folder
        // overwrites the same store folder, while the same character imported from another path
        // gets a new one.
        string id = StableId(definition.Name + "|" + Path.GetFullPath(source));
        string dest = Path.Combine(_root, id);
        Directory.CreateDirectory(dest);
        // Only agent.js and map.png are copied; dest becomes SourcePath, which LoadSprite later
        // reads.
        File.Copy(Path.Combine(source, "agent.js"), Path.Combine(dest, "agent.js"), overwrite: true);
        File.Copy(Path.Combine(source, "map.png"), Path.Combine(dest, "map.png"), overwrite: true);

        var character = new AssistantCharacter(id, definition.Name, AssistantCharacterFormat.ClippyJs, dest,
            CanRender: true, UnsupportedReason: null);
        WriteManifest(dest, character);
        Refresh();
        return new AssistantImportResult(true, $"Imported {definition.Name}.", character);
    }

    private AssistantImportResult ImportFramePack(string source)
    {
        var definition = FramePackCharacterReader.Read(source);
        string id = StableId(definition.Name + "|" + Path.GetFullPath(source));
        string dest = Path.Combine(_root, id);
        Directory.CreateDirectory(dest);

        // Copy the manifest plus every asset file it uses, keeping their relative layout, so
        // the destination copy is self-contained.
        foreach (string file in FramePackCharacterReader.EnumerateAssetFiles(source))
        {
            // GetRelativePath keeps the layout: a source file at sprites/idle/0.png lands at
            // dest/sprites/idle/0.png, with missing subfolders created first.
            string target = Path.Combine(dest, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }

        var character = new AssistantCharacter(id, definition.Name, AssistantCharacterFormat.FramePack, dest,
            CanRender: true, UnsupportedReason: null);
        WriteManifest(dest, character);
        Refresh();
        return new AssistantImportResult(true, $"Imported {definition.Name} ({definition.Animations.Count} animations).", character);
    }

    public AssistantImportResult ImportFile(string source)
    {
        try
        {
            string ext = Path.GetExtension(source);
            if (ext.Equals(".glb", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".gltf", StringComparison.OrdinalIgnoreCase))
            {
                return ImportGltf(source, ext);
            }
            // Any extension other than these four is rejected before anything is written.
            if (!ext.Equals(".exe", StringComparison.OrdinalIgnoreCase)
                && !ext.Equals(".acs", StringComparison.OrdinalIgnoreCase))
                return new AssistantImportResult(false,
                    "Choose a 3D avatar (.glb/.gltf) or a Microsoft Agent (.exe/.acs) file.", null);

            string name = Path.GetFileNameWithoutExtension(source);
            // File ids hash the file name with its last-write time in ticks, so importing an
            // unchanged file again reuses its folder, while an edited file gets a new id.
            string id = StableId(name + "|" + File.GetLastWriteTimeUtc(source).Ticks);
            string dest = Path.Combine(_root, id);
            Directory.CreateDirectory(dest);
            string target = Path.Combine(dest, Path.GetFileName(source));
            File.Copy(source, target, overwrite: true);

            // A .exe is the agent's self-extracting installer, and this build never launches programs.
            string note = ext.Equals(".exe", StringComparison.OrdinalIgnoreCase)
                ? "Self-extracting Microsoft Agent installers are stored but never executed. Extract its .acs file yourself, then import that file."
                : "Native Microsoft Agent .acs rendering is not available in this cross-platform build. Import a converted clippy.js folder to animate it.";

            // SourcePath here is the stored file itself rather than its folder, and CanRender
            // false makes LoadSprite throw with this note as its message.
            var character = new AssistantCharacter(id, name, AssistantCharacterFormat.MicrosoftAgent, target,
                CanRender: false, UnsupportedReason: note);
            WriteManifest(dest, character);
            Refresh();
            return new AssistantImportResult(true, $"Imported {name}. {note}", character);
        }
        catch (Exception ex)
        {
            return new AssistantImportResult(false, ex.Message, null);
        }
    }

    private AssistantImportResult ImportGltf(string source, string ext)
    {
        if (ext.Equals(".glb", StringComparison.OrdinalIgnoreCase))
        {
            // A binary glTF starts with the four ASCII bytes glTF; a file shorter than four bytes
            // or with any other header is rejected before copying.
            Span<byte> magic = stackalloc byte[4];
            using (var fs = File.OpenRead(source))
                if (fs.Read(magic) != 4 || magic[0] != (byte)'g' || magic[1] != (byte)'l'
                    || magic[2] != (byte)'T' || magic[3] != (byte)'F')
                    return new AssistantImportResult(false, "That .glb file isn't a valid binary glTF.", null);
        }
        string name = Path.GetFileNameWithoutExtension(source);
        string id = StableId(name + "|" + File.GetLastWriteTimeUtc(source).Ticks);
        string dest = Path.Combine(_root, id);
        Directory.CreateDirectory(dest);
        string target = Path.Combine(dest, Path.GetFileName(source));
        File.Copy(source, target, overwrite: true);
        // Only the JSON form can reference external buffers and images, so a .glb is stored alone.
        if (ext.Equals(".gltf", StringComparison.OrdinalIgnoreCase))
            CopyGltfDependencies(source, dest);
        var character = new AssistantCharacter(id, name, AssistantCharacterFormat.Gltf, target,
            CanRender: true, UnsupportedReason: null);
        WriteManifest(dest, character);
        Refresh();
        return new AssistantImportResult(true, $"Imported 3D avatar {name}. Enable the 3D avatar pack to animate it.", character);
    }

    public int ClearAll()
    {
        int n = 0;
        foreach (string dir in Directory.EnumerateDirectories(_root))
        {
            // A folder that can't be deleted is skipped and not counted, so the result is the
            // number actually removed.
            try { Directory.Delete(dir, recursive: true); n++; } catch { }
        }
        Refresh();
        return n;
    }

    public AssistantSpriteDefinition LoadSprite(AssistantCharacter character)
    {
        // Only ClippyJs characters load here; any other format throws, including glTF and
        // frame-pack characters whose CanRender is true.
        if (!character.CanRender || character.Format != AssistantCharacterFormat.ClippyJs)
            throw new NotSupportedException(character.UnsupportedReason);
        return ClippyJsCharacterReader.Read(character.SourcePath);
    }

    private static string StableId(string value)
    {
        byte[] hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value));
        // Keeps the first 16 hex digits, that is 8 of the 32 hash bytes, lowercased, as a short
        // folder name.
        return Convert.ToHexString(hash)[..16].ToLowerInvariant();
    }

    private static void CopyGltfDependencies(string source, string dest)
    {
        // Buffers and images referenced by relative uri are copied with the same layout beside
        // the stored .gltf; embedded data: uris and absolute urls need no copy. References that
        // are missing or lead outside the character folder are left as they are, and a .gltf
        // that isn't JSON is stored alone, as before.
        string sourceDir = Path.GetDirectoryName(Path.GetFullPath(source))!;
        // The trailing separator makes the prefix test exact, so a target under a sibling folder
        // whose name merely starts with the id does not match.
        string destRoot = Path.GetFullPath(dest) + Path.DirectorySeparatorChar;
        JsonDocument doc;
        // Invalid JSON ends this step quietly; the .gltf itself is already stored.
        try { doc = JsonDocument.Parse(File.ReadAllText(source)); }
        catch (JsonException) { return; }
        using (doc)
        {
            foreach (string section in new[] { "buffers", "images" })
            {
                if (!doc.RootElement.TryGetProperty(section, out var items) || items.ValueKind != JsonValueKind.Array) continue;
                foreach (var item in items.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object
                        || !item.TryGetProperty("uri", out var uriProp) || uriProp.ValueKind != JsonValueKind.String) continue;
                    string uri = uriProp.GetString()!;
                    if (uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase) || uri.Contains("://")) continue;
                    // Percent-escapes are decoded, so a uri of tex%20a.png finds the file tex
                    // a.png.
                    string relative = Uri.UnescapeDataString(uri);
                    string file = Path.Combine(sourceDir, relative);
                    // GetFullPath collapses .. segments, so a uri such as ../x.bin resolves
                    // outside destRoot and the check below skips it.
                    string copy = Path.GetFullPath(Path.Combine(dest, relative));
                    if (!copy.StartsWith(destRoot, StringComparison.Ordinal) || !File.Exists(file)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                    File.Copy(file, copy, overwrite: true);
                }
            }
        }
    }

    /// <summary>
    /// Refresh reads this file back with default serializer options; indentation only affects the
    /// layout on disk.
    /// </summary>
    private static void WriteManifest(string destination, AssistantCharacter character) =>
        File.WriteAllText(Path.Combine(destination, "character.json"), JsonSerializer.Serialize(character, new JsonSerializerOptions { WriteIndented = true }));
}
