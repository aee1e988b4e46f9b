namespace GalteVex.V2.UI.Controls;

/// <summary>
/// How a child of <see cref="AdaptivePanel"/> is placed. In a row, Fill, Wide and Below share the
/// width left over, the others keep their own width. Stacked, Above children come first.
/// </summary>
public enum AdaptivePanelMode
{
    Fixed,
    Fill,
    Above,
    Below,
    Wide,
    Narrow
}
