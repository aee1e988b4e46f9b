namespace GalteVex.V2.Academy.Curriculum;

/// <summary>
/// Source of the current curriculum.
/// </summary>
public interface ICurriculumProvider
{
    /// <summary>
    /// Consumers read this on each use rather than caching the curriculum.
    /// </summary>
    AcademyCurriculum Current { get; }
}
