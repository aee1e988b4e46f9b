// Stand-in for SukiUI.Enums.SukiBackgroundStyle.
namespace SukiUI.Enums;

public enum SukiBackgroundStyle
{
    Gradient,
    Flat,
    Bubble,
    GradientDarker,
    GradientSoft,
}
