/*
 * Immutable records describing a learner, a topic mastery value with its sample count, and one
 * completed quiz's score and pass result.
 */
using System;

namespace GalteVex.V2.Academy.Progress
{
    public sealed record LearnerProfile(
        string Id,
        string Name,
        string BandId,
        DateTimeOffset CreatedUtc);

    public sealed record TopicMastery(double Value, int Samples);

    public sealed record QuizRecord(
        string LessonId,
        string Level,
        double Score,
        bool Passed,
        DateTimeOffset CompletedUtc);
}
