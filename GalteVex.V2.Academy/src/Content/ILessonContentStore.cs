using GalteVex.V2.Academy.Progress;

namespace GalteVex.V2.Academy.Content;

/// <summary>
/// Loads lesson content.
/// </summary>
public interface ILessonContentStore
{
    /// <summary>
    /// The lesson content for a qualified lesson id, or null when this store has none.
    /// </summary>
    /// <param name="qualifiedLessonId">Course-qualified lesson id (<see cref="Curriculum.AcademyCurriculum.QualifiedLessonId"/>).</param>
    /// <param name="bandId">Audience band the lesson is being served under.</param>
    Task<LessonContent?> GetLessonAsync(string qualifiedLessonId, string bandId,
        CancellationToken ct = default);
}
