namespace GalteVex.V2.Academy.Progress;

/// <summary>
/// Learner progress persistence, one row per learner profile.
/// </summary>
public interface IAcademyProgressStore
{
    /// <summary>
    /// Returns every stored learner profile's progress.
    /// </summary>
    Task<IReadOnlyList<LearnerProgress>> GetAllAsync(CancellationToken ct = default);

    /// <summary>The progress for <paramref name="profileId"/>, or null when there is none.</summary>
    Task<LearnerProgress?> GetAsync(string profileId, CancellationToken ct = default);

    /// <summary>
    /// Saves the whole progress object, including mastery and failure counters.
    /// </summary>
    Task SaveAsync(LearnerProgress progress, CancellationToken ct = default);

    /// <summary>
    /// Removes the stored progress for that profile id.
    /// </summary>
    Task DeleteAsync(string profileId, CancellationToken ct = default);
}
