/*
 * Places visible children either side by side or stacked, depending on whether the available width
 * reaches Threshold; infinite width counts as a row. In a row, children not marked Fill, Wide or
 * Below are measured at their natural width first. The width left after them and the gaps is split
 * evenly among the filling children. In the stacked layout, each child takes the full width,
 * children marked Above come first, and Spacing separates the rows.
 */
using Avalonia;
using Avalonia.Controls;

namespace GalteVex.V2.UI.Controls;

/// <summary>
/// Lays its children out in one row when it is at least <see cref="Threshold"/> wide, and
/// stacks them vertically when it is narrower.
/// </summary>
public class AdaptivePanel : Panel
{
    public static readonly StyledProperty<double> ThresholdProperty =
        AvaloniaProperty.Register<AdaptivePanel, double>(nameof(Threshold), 480);

    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<AdaptivePanel, double>(nameof(Spacing));

    public static readonly AttachedProperty<AdaptivePanelMode> ModeProperty =
        AvaloniaProperty.RegisterAttached<AdaptivePanel, Control, AdaptivePanelMode>("Mode");

    static AdaptivePanel()
    {
        // Changing Threshold or Spacing remeasures the panel, and changing a child's Mode
        // remeasures its parent panel, since both alter how the width is split.
        AffectsMeasure<AdaptivePanel>(ThresholdProperty, SpacingProperty);
        AffectsParentMeasure<AdaptivePanel>(ModeProperty);
    }

    public double Threshold
    {
        get => GetValue(ThresholdProperty);
        set => SetValue(ThresholdProperty, value);
    }

    public double Spacing
    {
        get => GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    public static AdaptivePanelMode GetMode(Control control) => control.GetValue(ModeProperty);

    public static void SetMode(Control control, AdaptivePanelMode value) => control.SetValue(ModeProperty, value);

    private static bool Fills(Control child) =>
        GetMode(child) is AdaptivePanelMode.Fill or AdaptivePanelMode.Wide or AdaptivePanelMode.Below;

    /// <summary>
    /// Unconstrained width always gives a row.
    /// </summary>
    private bool IsRow(double width) => double.IsInfinity(width) || width >= Threshold;

    private List<Control> Visible() => Children.Where(c => c.IsVisible).ToList();

    protected override Size MeasureOverride(Size availableSize)
    {
        var children = Visible();
        var gaps = Spacing * Math.Max(0, children.Count - 1);
        if (!IsRow(availableSize.Width))
        {
            double width = 0, height = gaps;
            foreach (var child in children)
            {
                // Each child gets the full width and unlimited height, and the child heights plus
                // the gaps add up to the panel height.
                child.Measure(availableSize.WithHeight(double.PositiveInfinity));
                width = Math.Max(width, child.DesiredSize.Width);
                height += child.DesiredSize.Height;
            }
            return new Size(width, height);
        }

        double used = gaps, rowHeight = 0;
        foreach (var child in children.Where(c => !Fills(c)))
        {
            child.Measure(availableSize.WithWidth(double.PositiveInfinity));
            used += child.DesiredSize.Width;
        }
        var fillers = children.Where(Fills).ToList();
        // Example: at width 500 with four children, two of them fixed at 100 and 80, and Spacing
        // 10, used is 210. Each of the two fillers is then measured at (500 - 210) / 2 = 145.
        // Max(1, ...) avoids dividing by zero when there are no fillers.
        var share = Math.Max(0, availableSize.Width - used) / Math.Max(1, fillers.Count);
        foreach (var child in fillers)
        {
            child.Measure(availableSize.WithWidth(share));
            used += child.DesiredSize.Width;
        }
        foreach (var child in children)
            rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
        return new Size(used, rowHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var children = Visible();
        if (!IsRow(finalSize.Width))
        {
            double y = 0;
            // OrderBy is stable, so Above children move to the front while each group keeps its
            // original order.
            foreach (var child in children.OrderBy(c => GetMode(c) == AdaptivePanelMode.Above ? 0 : 1))
            {
                child.Arrange(new Rect(0, y, finalSize.Width, child.DesiredSize.Height));
                y += child.DesiredSize.Height + Spacing;
            }
            return finalSize;
        }

        // The share is recomputed from the final width rather than taken from the measure pass, so
        // a filler's arranged width can differ from its desired width.
        var fixedWidth = children.Where(c => !Fills(c)).Sum(c => c.DesiredSize.Width)
                         + Spacing * Math.Max(0, children.Count - 1);
        var share = Math.Max(0, finalSize.Width - fixedWidth) / Math.Max(1, children.Count(Fills));
        double x = 0;
        foreach (var child in children)
        {
            // A capped filler keeps to the left instead of centring in its share.
            var width = Fills(child) ? Math.Min(share, child.MaxWidth) : child.DesiredSize.Width;
            child.Arrange(new Rect(x, 0, width, finalSize.Height));
            x += width + Spacing;
        }
        return finalSize;
    }
}
