using GalteVex.V2.Core.Storage;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Academy.Content;

/// <summary>
/// Lesson packs installed into shared storage: each folder under <c>&lt;Root&gt;/academy/packs</c>
/// holds lesson files. Packs are searched in name order.
/// </summary>
public sealed class PackLessonContentStore(ISharedStorage storage, ILogger<PackLessonContentStore>? log = null) : ILessonContentStore
{
    public string PacksRoot { get; } = Path.Combine(storage.Root, "academy", "packs");

    public async Task<LessonContent?> GetLessonAsync(string qualifiedLessonId, string bandId, CancellationToken ct = default)
    {
        if (!Directory.Exists(PacksRoot)) return null;
        foreach (var pack in Directory.GetDirectories(PacksRoot).Order(StringComparer.Ordinal))
        {
            if (await LessonContentFiles.ReadFolderAsync(pack, qualifiedLessonId, bandId, log, ct).ConfigureAwait(false) is { } lesson)
                return lesson;
        }
        return null;
    }
}
