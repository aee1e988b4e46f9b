/*
 * Turns a clippy.js character folder into an AssistantSpriteDefinition. Read cuts the object
 * literal out of agent.js and parses it leniently. It builds each animation's frames from their
 * sheet offsets and durations and takes the name from the clippy.ready call.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GalteVex.V2.Assistant;

/// <summary>
/// Reads a clippy.js character folder: <c>agent.js</c> (<c>clippy.ready('Name', {…})</c>) and the
/// <c>map.png</c> sprite sheet beside it.
/// </summary>
public static class ClippyJsCharacterReader
{
    public static AssistantSpriteDefinition Read(string folder)
    {
        string agentPath = Path.Combine(folder, "agent.js");
        string spritePath = Path.Combine(folder, "map.png");
        if (!File.Exists(agentPath) || !File.Exists(spritePath))
            throw new InvalidDataException($"'{folder}' is not a clippy.js character folder (agent.js + map.png).");

        string script = File.ReadAllText(agentPath);
        // The span from the first '{' to the last '}' is taken as the object passed to
        // clippy.ready; apart from comments and trailing commas, it must be valid JSON, including
        // quoted keys.
        int start = script.IndexOf('{'), end = script.LastIndexOf('}');
        if (start < 0 || end <= start)
            throw new InvalidDataException("agent.js holds no character data.");
        using var document = JsonDocument.Parse(script.AsMemory(start, end - start + 1),
            new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
        var root = document.RootElement;
        var size = root.GetProperty("framesize");

        // Case-insensitive, so a presenter's lookup of "idle1_1" matches "Idle1_1"; a repeated
        // name keeps the later animation.
        var animations = new Dictionary<string, AssistantAnimation>(StringComparer.OrdinalIgnoreCase);
        foreach (var animation in root.GetProperty("animations").EnumerateObject())
        {
            var frames = new List<AssistantSpriteFrame>();
            (int X, int Y) offset = (0, 0);
            foreach (var frame in animation.Value.GetProperty("frames").EnumerateArray())
            {
                // A frame without images keeps the previous frame's picture.
                if (frame.TryGetProperty("images", out var images) && images.GetArrayLength() > 0)
                    offset = (images[0][0].GetInt32(), images[0][1].GetInt32());
                // Frames without a duration show for 100 ms.
                int duration = frame.TryGetProperty("duration", out var d) ? d.GetInt32() : 100;
                frames.Add(new AssistantSpriteFrame(offset.X, offset.Y, duration));
            }
            animations[animation.Name] = new AssistantAnimation(frames);
        }

        // Captures 'Name' from ready('Name', …); without a match, the folder's own name is used
        // instead.
        var name = Regex.Match(script, @"ready\(\s*['""]([^'""]+)['""]");
        // framesize is read as a [width, height] array.
        return new AssistantSpriteDefinition(name.Success ? name.Groups[1].Value : Path.GetFileName(Path.GetFullPath(folder)),
            spritePath, size[0].GetInt32(), size[1].GetInt32(), animations);
    }
}
