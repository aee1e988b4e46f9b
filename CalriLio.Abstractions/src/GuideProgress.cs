using System.Text.Json.Serialization;

namespace CalriLio.Abstractions;

/// <summary>A streamed event while a guide plays.</summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(GuideStarted), "guide-started")]
[JsonDerivedType(typeof(GuideStepEntered), "guide-step-entered")]
[JsonDerivedType(typeof(GuideActionRan), "guide-action-ran")]
[JsonDerivedType(typeof(GuideFinished), "guide-finished")]
[JsonDerivedType(typeof(GuideFailed), "guide-failed")]
public abstract record GuideUpdate(string GuideId);

/// <summary>The guide started playing.</summary>
public sealed record GuideStarted(string GuideId) : GuideUpdate(GuideId);

/// <summary>The guide moved to a step (0-based index).</summary>
public sealed record GuideStepEntered(string GuideId, int StepIndex, string StepId) : GuideUpdate(GuideId);

/// <summary>An authored action ran.</summary>
public sealed record GuideActionRan(string GuideId, int StepIndex, GuideAction Action, bool Ok, string Detail)
    : GuideUpdate(GuideId);

/// <summary>The guide finished.</summary>
public sealed record GuideFinished(string GuideId) : GuideUpdate(GuideId);
