/*
 * Reads lesson files from a fixed folder beside the program; LessonContentFiles does the lookup,
 * trying the band's own file first and skipping unreadable files.
 */
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Academy.Content;

/// <summary>Lesson files shipped beside the program, in <c>Assets/academy/lessons</c>.</summary>
public sealed class BundledLessonContentStore(ILogger<BundledLessonContentStore>? log = null) : ILessonContentStore
{
    private static readonly string Folder = Path.Combine(AppContext.BaseDirectory, "Assets", "academy", "lessons");

    public Task<LessonContent?> GetLessonAsync(string qualifiedLessonId, string bandId, CancellationToken ct = default) =>
        LessonContentFiles.ReadFolderAsync(Folder, qualifiedLessonId, bandId, log, ct);
}
