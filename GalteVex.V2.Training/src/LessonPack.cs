using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalteVex.V2.Training;

public sealed class LessonPack
{
    /// <summary>
    /// Web defaults: camelCase names, matched without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new(JsonSerializerDefaults.Web);

    [JsonPropertyName("lessons")]
    public List<Lesson> Lessons { get; set; } = new();

    /// <summary>
    /// Loads a pack from an embedded resource, resolving <see cref="Lesson.Include"/>
    /// references against the same assembly. A missing or malformed resource yields
    /// an empty pack rather than throwing, so a feature without lessons still mounts.
    /// </summary>
    public static LessonPack LoadEmbedded(Assembly assembly, string resourceName)
        => LoadEmbedded(assembly, resourceName, new HashSet<string>(StringComparer.Ordinal));

    private static LessonPack LoadEmbedded(Assembly assembly, string resourceName, HashSet<string> visited)
    {
        // visited holds the resources on the current include chain; re-entering one yields an
        // empty pack, which breaks cycles.
        if (!visited.Add(resourceName))
            return new LessonPack();

        try
        {
            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream is null)
                return new LessonPack();

            // A JSON null document deserializes to null and becomes an empty pack.
            var pack = JsonSerializer.Deserialize<LessonPack>(stream, Opts) ?? new LessonPack();
            ResolveIncludes(pack.Lessons, assembly, visited);
            return pack;
        }
        catch
        {
            return new LessonPack();
        }
    }

    private static void ResolveIncludes(List<Lesson> lessons, Assembly assembly, HashSet<string> visited)
    {
        foreach (var lesson in lessons)
        {
            // Declared children first: included lessons come already resolved by their own load.
            if (lesson.Children.Count > 0)
                ResolveIncludes(lesson.Children, assembly, visited);

            if (!string.IsNullOrEmpty(lesson.Include))
            {
                // A fresh visited copy per branch: a shared module referenced twice is legal.
                var sub = LoadEmbedded(assembly, lesson.Include, new HashSet<string>(visited, StringComparer.Ordinal));
                // Re-point any page-shaped interaction onto the including lesson's own routes —
                // the manager's "Quotes" lesson still drives the *Invoices* page.
                if (lesson.PageMap is { Count: > 0 })
                    foreach (var child in sub.Lessons)
                        RemapPages(child, lesson.PageMap);
                // Included lessons go after any children the lesson already declares.
                lesson.Children.AddRange(sub.Lessons);
            }
        }
    }

    /// <summary>
    /// The whole subtree is remapped; pages absent from the map stay as they are.
    /// </summary>
    private static void RemapPages(Lesson lesson, Dictionary<string, string> map)
    {
        foreach (var step in lesson.Steps)
            foreach (var it in step.Interactions)
                if (it.Page is not null && map.TryGetValue(it.Page, out var p))
                    it.Page = p;
        foreach (var child in lesson.Children)
            RemapPages(child, map);
    }
}
