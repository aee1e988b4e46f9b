namespace GalteVex.V2.Academy.Content;

/// <summary>Asks its stores in order; the first that has the lesson answers.</summary>
public sealed class CompositeLessonContentStore(IReadOnlyList<ILessonContentStore> stores) : ILessonContentStore
{
    public async Task<LessonContent?> GetLessonAsync(string qualifiedLessonId, string bandId, CancellationToken ct = default)
    {
        foreach (var store in stores)
        {
            if (await store.GetLessonAsync(qualifiedLessonId, bandId, ct).ConfigureAwait(false) is { } lesson)
                return lesson;
        }
        return null;
    }
}
