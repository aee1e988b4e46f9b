/*
 * Looks up lesson files among the assembly's manifest resources, trying the band's own name first
 * and then the shared one, and deserializes the first resource found.
 */
using System.Text.Json;

namespace GalteVex.V2.Academy.Content;

/// <summary>Lesson files built into the program as resources <c>GalteVex.V2.Academy.Assets.lessons.&lt;file&gt;</c>.</summary>
public sealed class EmbeddedLessonContentStore : ILessonContentStore
{
    private const string Prefix = "GalteVex.V2.Academy.Assets.lessons.";

    public async Task<LessonContent?> GetLessonAsync(string qualifiedLessonId, string bandId, CancellationToken ct = default)
    {
        foreach (var name in LessonContentFiles.Names(qualifiedLessonId, bandId))
        {
            await using var stream = typeof(EmbeddedLessonContentStore).Assembly.GetManifestResourceStream(Prefix + name);
            // A resource that exists ends the search, even if deserializing it yields null.
            if (stream is not null)
                return await JsonSerializer.DeserializeAsync<LessonContent>(stream, LessonContentFiles.Json, ct).ConfigureAwait(false);
        }
        return null;
    }
}
