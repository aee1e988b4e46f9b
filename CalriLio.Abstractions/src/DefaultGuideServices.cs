/*
 * Supplies default guide services: a localizer that returns each key unchanged, and a condition
 * evaluator that checks a condition against fired event names or, for control checks, against a
 * value read asynchronously from the surface.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CalriLio.Abstractions;

public sealed class PassthroughGuideLocalizer : IGuideLocalizer
{
    /// <summary>
    /// The class holds no state, so one shared instance is enough.
    /// </summary>
    public static PassthroughGuideLocalizer Instance { get; } = new();
    public string T(string key) => key;
}

/// <summary>
/// 보수적 기본 평가자: control-non-empty(UI 값 비어 있지 않음) /
/// event-fired / always. 어떤 경우에도 false가 아니라 <b>충족으로 추정하지 않는다</b>(WP 검증 규칙).
/// </summary>
public sealed class DefaultGuideConditionEvaluator : IGuideConditionEvaluator
{
    public async Task<bool> EvaluateAsync(GuideCondition condition, IAppUseSurface? surface, IReadOnlySet<string> firedEvents, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(condition);
        switch (condition.Kind)
        {
            case GuideConditionKind.Always: return true;
            // A null key gives false; matching uses the set's own comparer.
            case GuideConditionKind.EventFired: return condition.Key is { } e && firedEvents.Contains(e);
            case GuideConditionKind.ControlNonEmpty:
                var p = condition.Key;
                // Without a key or surface, nothing is read and the condition is unmet.
                if (p is null || surface is null) return false;
                var r = await surface.GetValueAsync(p, ct).ConfigureAwait(false);
                // A failed read, or a value such as "  ", counts as empty and gives false.
                return r.Ok && !string.IsNullOrWhiteSpace(r.Detail);
            // Any kind not handled above is treated as unmet.
            default: return false;
        }
    }
}
