using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Academy.Content;

/// <summary>
/// Names and parsing shared by the lesson stores. A lesson file is named
/// <c>&lt;qualifiedLessonId&gt;.&lt;bandId&gt;.json</c> for one band, or
/// <c>&lt;qualifiedLessonId&gt;.json</c> for every band; the band's own file wins.
/// </summary>
internal static class LessonContentFiles
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    internal static string[] Names(string qualifiedLessonId, string bandId) =>
        [$"{qualifiedLessonId}.{bandId}.json", $"{qualifiedLessonId}.json"];

    /// <summary>The first lesson file found in <paramref name="folder"/>; an unreadable file is logged and skipped.</summary>
    internal static async Task<LessonContent?> ReadFolderAsync(string folder, string qualifiedLessonId, string bandId,
        ILogger? log, CancellationToken ct)
    {
        foreach (var name in Names(qualifiedLessonId, bandId))
        {
            var path = Path.Combine(folder, name);
            if (!File.Exists(path)) continue;
            try
            {
                await using var stream = File.OpenRead(path);
                if (await JsonSerializer.DeserializeAsync<LessonContent>(stream, Json, ct).ConfigureAwait(false) is { } lesson)
                    return lesson;
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                log?.LogWarning(ex, "Lesson file {Path} is unreadable; skipped", path);
            }
        }
        return null;
    }
}
