using System.Text.Json;

namespace GalteVex.V2.Assistant;

/// <summary>
/// Reads a frame pack: a folder with a <c>framepack.json</c> manifest
/// (<c>{"name","frameWidth","frameHeight","animations":{"Idle1_1":{"frames":[{"filePath":"idle/0.png","durationMs":100}]}}}</c>)
/// and one image per frame, paths relative to the folder.
/// </summary>
public static class FramePackCharacterReader
{
    public const string ManifestFileName = "framepack.json";
    private static readonly JsonSerializerOptions Opts = new(JsonSerializerDefaults.Web);

    public static bool LooksLikeFramePack(string folder) => File.Exists(Path.Combine(folder, ManifestFileName));

    /// <summary>Frame paths come back absolute, so a presenter can open them directly.</summary>
    public static FramePackDefinition Read(string folder)
    {
        var manifest = JsonSerializer.Deserialize<FramePackDefinition>(File.ReadAllText(Path.Combine(folder, ManifestFileName)), Opts)
            ?? throw new InvalidDataException("The frame pack manifest is empty.");
        var animations = (manifest.Animations ?? new Dictionary<string, FramePackAnimation>()).ToDictionary(
            a => a.Key,
            a => new FramePackAnimation(a.Key, a.Value.Frames
                .Select(f => f with { FilePath = Path.GetFullPath(Path.Combine(folder, f.FilePath)) }).ToList()),
            StringComparer.OrdinalIgnoreCase);
        return manifest with
        {
            Name = string.IsNullOrWhiteSpace(manifest.Name) ? Path.GetFileName(Path.GetFullPath(folder)) : manifest.Name,
            Animations = animations,
        };
    }

    /// <summary>The manifest plus every frame file it names.</summary>
    public static IEnumerable<string> EnumerateAssetFiles(string folder) =>
        Read(folder).Animations.Values.SelectMany(a => a.Frames).Select(f => f.FilePath)
            .Prepend(Path.Combine(folder, ManifestFileName))
            .Distinct(StringComparer.Ordinal);
}
