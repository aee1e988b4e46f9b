using System;
using System.Collections.Generic;

namespace GalteVex.V2.Academy.Progress;

/// <summary>The learner's full progress record (FR-14).</summary>
public sealed class LearnerProgress
{
    /// <summary>
    /// The default profile has empty strings, the "builders" band and a Unix-epoch timestamp until
    /// a real profile is assigned.
    /// </summary>
    public LearnerProfile Profile { get; set; } = new("", "", "builders", DateTimeOffset.UnixEpoch);

    /// <summary>Completed lessons keyed by lesson id → completion timestamp (FR-13).</summary>
    public Dictionary<string, DateTimeOffset> CompletedLessons { get; set; } = new();

    /// <summary>
    /// Quiz results are kept in the order they were added.
    /// </summary>
    public List<QuizRecord> QuizHistory { get; set; } = new();

    /// <summary>Mastery by topic tag (FR-14).</summary>
    public Dictionary<string, TopicMastery> Mastery { get; set; } = new();

    /// <summary>Consecutive quiz failures per topic.</summary>
    public Dictionary<string, int> ConsecutiveFails { get; set; } = new();
}
