using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.LogicalTree;

namespace GalteVex.V2.UI.Desktop.Accessibility;

/// <summary>
/// A11y helpers: give interactive Avalonia controls a screen-reader (UIA) name and
/// tooltip without markup churn. AutomationProperties.Name is what NVDA/Narrator/
/// Orca read — a control without one falls back to its Content text, which for
/// icon-only buttons is invisible.
/// </summary>
public static class A11y
{
    /// <summary>
    /// Set AutomationProperties.Name on <paramref name="c"/>. Also sets the tooltip
    /// to the same string when no tooltip is already present (the UIA Name alone is
    /// enough for screen readers; the tooltip helps keyboard users).
    /// </summary>
    public static void Name(Control? c, string name)
    {
        if (c is null || string.IsNullOrEmpty(name))
            return;
        AutomationProperties.SetName(c, name);
        // An existing tooltip is never overwritten; the name is only used as a fallback tooltip.
        if (ToolTip.GetTip(c) is null)
            ToolTip.SetTip(c, name);
    }

    /// <summary>
    /// Name <paramref name="c"/> from its existing tooltip where it has one but no
    /// AutomationProperties.Name (the common case for pre-a11y tooltips).
    /// </summary>
    public static void NameFromTooltip(Control? c)
    {
        if (c is null)
            return;
        if (!string.IsNullOrEmpty(AutomationProperties.GetName(c)))
            return;
        // Only a plain string tooltip is used; a tooltip that holds a control yields no name.
        if (ToolTip.GetTip(c) is string tip && !string.IsNullOrEmpty(tip))
            AutomationProperties.SetName(c, tip);
    }

    /// <summary>
    /// Name every icon-only <c>Button</c> under <paramref name="root"/> (a control with
    /// no visible text child) whose tooltip is its name.
    /// </summary>
    public static void NameIconButtonsFromTooltips(ILogical? root)
    {
        if (root is null)
            return;
        foreach (var b in root.GetLogicalDescendants().OfType<Button>())
        {
            if (!string.IsNullOrEmpty(AutomationProperties.GetName(b)))
                continue;
            if (ToolTip.GetTip(b) is not string tip || string.IsNullOrEmpty(tip))
                continue;
            // Only non-blank TextBlocks count as visible text, so a button holding only an icon or
            // whitespace still gets named from its tooltip.
            if (b.GetLogicalDescendants().OfType<TextBlock>().Any(t => !string.IsNullOrWhiteSpace(t.Text)))
                continue; // has visible text — screen reader already names it
            AutomationProperties.SetName(b, tip);
        }
    }
}
