using GalteVex.V2.Academy.Content;
using GalteVex.V2.Academy.Curriculum;
using GalteVex.V2.Academy.Progress;

namespace GalteVex.V2.Academy.Adaptive;

/// <summary>
/// Updates <see cref="TopicMastery"/> from quiz outcomes and recommends the next
/// lessons. Deterministic — no model calls.
/// </summary>
public sealed class AdaptiveEngine
{
    /// <summary>Smoothing factor for the EWMA estimate.</summary>
    public const double Alpha = 0.3;

    /// <summary>Below this sample count a topic is not yet trusted for focus areas.</summary>
    public const int TrustedSamples = 3;

    /// <summary>
    /// Difficulty scales both the observation and the miss step size; unknown difficulty strings
    /// fall back to 1.0, treated as core.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, double> DifficultyWeight =
        new Dictionary<string, double>(StringComparer.Ordinal)
        {
            [AcademyLevels.Foundation] = 0.6,
            [AcademyLevels.Core] = 1.0,
            [AcademyLevels.Stretch] = 1.4,
        };

    /// <summary>Fold one answered question into the mastery of all of its topic tags.</summary>
    public void Apply(IDictionary<string, TopicMastery> mastery, AnswerOutcome outcome)
    {
        var weight = DifficultyWeight.TryGetValue(outcome.Difficulty, out var w) ? w : 1.0;
        // A fully correct answer on a foundation item observes 0.6, so easy items alone cannot
        // push mastery above 0.6; stretch clamps to 1.
        var observation = Math.Clamp(outcome.Correct * weight, 0, 1);
        // A miss moves the estimate more on easy items and less on hard ones.
        var alpha = outcome.Correct >= 0.5 ? Alpha : Alpha * (2 - weight);

        // Every tag gets the same observation and its sample count increases by one; an outcome
        // with no tags changes nothing.
        foreach (var tag in outcome.TopicTags)
        {
            // Unseen topics start at the neutral 0.5 with zero samples.
            var current = mastery.TryGetValue(tag, out var m) ? m : new TopicMastery(0.5, 0);
            // Example: value 0.5, correct core answer, next is 0.5 + 0.3 × (1 − 0.5) = 0.65.
            var next = Math.Clamp(current.Value + alpha * (observation - current.Value), 0, 1);
            mastery[tag] = new TopicMastery(next, current.Samples + 1);
        }
    }

    /// <summary>
    /// The level offer a lesson's quiz <i>should</i> be attempted at, derived from the
    /// mastery of its topics — foundation for a struggling learner, stretch for one
    /// ready to push on. Untagged lessons are core.
    /// </summary>
    public string LevelFor(IReadOnlyDictionary<string, TopicMastery> mastery, IReadOnlyList<string> topicTags)
    {
        if (topicTags.Count == 0)
        {
            return AcademyLevels.Core;
        }
        // Unseen tags count as 0.5, which lands in core.
        var avg = topicTags.Average(t => mastery.TryGetValue(t, out var m) ? m.Value : 0.5);
        // Bounds are strict: exactly 0.4 or 0.75 stays core.
        return avg < 0.4 ? AcademyLevels.Foundation : avg > 0.75 ? AcademyLevels.Stretch : AcademyLevels.Core;
    }

    /// <summary>The weakest trusted topics, weakest first (drill candidates).</summary>
    public IReadOnlyList<string> FocusAreas(IReadOnlyDictionary<string, TopicMastery> mastery, int take = 5)
        => mastery.Where(kv => kv.Value.Samples >= TrustedSamples && kv.Value.Value < 0.6)
                  .OrderBy(kv => kv.Value.Value)
                  .Take(take)
                  .Select(kv => kv.Key)
                  .ToList();

    /// <summary>
    /// Next lessons for a learner: lessons served to their profile's band not yet completed,
    /// weakness-matched topics first, then curriculum order.
    /// </summary>
    public IReadOnlyList<(AcademyCourse Course, AcademyUnit Unit, AcademyLessonRef Lesson)> Recommend(
        AcademyCurriculum curriculum, LearnerProgress progress, int take = 8)
    {
        // Ten focus topics are fetched for scoring, regardless of how many lessons are taken.
        var focus = FocusAreas(progress.Mastery, 10).ToHashSet(StringComparer.Ordinal);
        return curriculum.ServedLessons(progress.Profile.BandId)
            .Where(x => !progress.CompletedLessons.ContainsKey(
                AcademyCurriculum.QualifiedLessonId(x.Course, x.Unit, x.Lesson)))
            .OrderByDescending(x => x.Lesson.TopicTags.Count(focus.Contains))
            .ThenBy(x => x.Course.Order)
            .ThenBy(x => x.Unit.Order)
            .ThenBy(x => x.Lesson.Order)
            .Take(take)
            .ToList();
    }

    /// <summary>
    /// Adaptation rule: every quiz failure offers the foundation level; from the second
    /// consecutive failure on a lesson, also returns the qualified id of the lesson just
    /// before it in its unit to insert, or <c>null</c> if there is none.
    /// </summary>
    public (string Level, string? InsertBeforeQualifiedLessonId) OnQuizFailed(
        AcademyCurriculum curriculum, LearnerProgress progress, string qualifiedLessonId)
    {
        // A missing entry leaves fails at zero, so the first failure records one.
        progress.ConsecutiveFails.TryGetValue(qualifiedLessonId, out var fails);
        fails++;
        progress.ConsecutiveFails[qualifiedLessonId] = fails;

        // Only the second and later consecutive failures look for a lesson to re-teach.
        if (fails < 2)
        {
            return (AcademyLevels.Foundation, null);
        }
        // An id the curriculum cannot resolve still offers foundation, with nothing inserted.
        var resolved = curriculum.Resolve(qualifiedLessonId);
        if (resolved is null)
        {
            return (AcademyLevels.Foundation, null);
        }
        // Re-teach from the unit's lesson directly before this one.
        var (course, unit, lesson) = resolved.Value;
        // Picks the highest order strictly below this lesson; the first lesson in a unit yields
        // null.
        var previous = unit.Lessons.OrderBy(l => l.Order)
                      .TakeWhile(l => l.Order < lesson.Order).LastOrDefault();
        return (AcademyLevels.Foundation, previous is null ? null : AcademyCurriculum.QualifiedLessonId(course, unit, previous));
    }
}
