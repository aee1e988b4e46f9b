// Stand-in for SukiUI.Enums.SukiColor: the built-in colour themes.
namespace SukiUI.Enums;

public enum SukiColor
{
    Orange,
    Red,
    Green,
    Blue,
}
