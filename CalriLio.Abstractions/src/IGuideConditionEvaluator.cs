namespace CalriLio.Abstractions;

/// <summary>Evaluates <see cref="GuideCondition"/>; returns false unless reality is proven (ADR-0024).</summary>
public interface IGuideConditionEvaluator
{
    /// <summary>Evaluates a condition against a surface.</summary>
    Task<bool> EvaluateAsync(GuideCondition condition, IAppUseSurface surface,
        IReadOnlySet<string> firedEvents, CancellationToken ct = default);
}
