using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CalriLio.Abstractions;

/// <summary>One step of a guide.</summary>
public sealed record GuideStep(
    string Id,
    string TitleKey,
    string? BodyKey = null,
    IReadOnlyList<GuideAction>? Actions = null,
    IReadOnlyList<GuideTask>? Tasks = null)
{
    /// <summary>True when the step is a checklist of tasks.</summary>
    public bool IsChecklist => Tasks is { Count: > 0 };
}

/// <summary>A guide (a tour / walkthrough / actionable task flow).</summary>
public sealed record Guide(
    string Id,
    string TitleKey,
    string SummaryKey,
    IReadOnlyList<string> Tags,
    IReadOnlyList<GuideStep> Steps,
    string? RelatedGuideId = null);
