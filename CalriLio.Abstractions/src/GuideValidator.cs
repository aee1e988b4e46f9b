/*
 * Checks a guide against an app spec by gathering the spec's screen ids and element keys into
 * case-sensitive sets. It then walks every action in each step and each step's tasks, recording
 * one message per unknown reference rather than stopping at the first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalriLio.Abstractions;

/// <summary>
/// Verifies that every key a Guide references exists in the canonical
/// AppSpec. Returns a flat list of validation errors; empty list = valid.
/// </summary>
public static class GuideValidator
{
    public static IReadOnlyList<string> Validate(Guide guide, AppSpec spec)
    {
        var errors = new List<string>();
        // A null guide returns at once, since the later checks read its fields.
        if (guide is null) { errors.Add("guide is null"); return errors; }
        if (string.IsNullOrWhiteSpace(guide.Id))
            errors.Add("guide.Id is empty");
        if (guide.Steps is null || guide.Steps.Count == 0)
            errors.Add($"guide '{guide.Id}' has no steps");

        // A null spec gives empty sets, so every screen or control an action names is reported as
        // unknown.
        var screens = new HashSet<string>(spec?.Screens.Select(s => s.Id) ?? Array.Empty<string>(), StringComparer.Ordinal);
        var controls = new HashSet<string>(spec?.Elements.Select(e => e.Key) ?? Array.Empty<string>(), StringComparer.Ordinal);

        foreach (var step in guide.Steps ?? Array.Empty<GuideStep>())
        {
            foreach (var a in step.Actions ?? Array.Empty<GuideAction>())
                Check(a);
            foreach (var t in step.Tasks ?? Array.Empty<GuideTask>())
                foreach (var a in t.Actions ?? Array.Empty<GuideAction>())
                    Check(a);
        }

        return errors;

        void Check(GuideAction a)
        {
            // An empty target screen is skipped, not reported.
            if (!string.IsNullOrEmpty(a.TargetScreen) && !screens.Contains(a.TargetScreen))
                errors.Add($"'{guide.Id}': unknown screen '{a.TargetScreen}'");
            // Control keys are checked only for these four kinds.
            if (a.Kind is GuideActionKind.HighlightControl or GuideActionKind.NarrateAndHighlight
                       or GuideActionKind.DemoClick or GuideActionKind.DemoFill)
            {
                if (!string.IsNullOrEmpty(a.ControlKey) && !controls.Contains(a.ControlKey!))
                    errors.Add($"'{guide.Id}': unknown control '{a.ControlKey}'");
            }
        }
    }
}
