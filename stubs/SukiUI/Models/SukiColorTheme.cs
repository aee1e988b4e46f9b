// Stand-in for SukiUI.Models.SukiColorTheme: a named primary/accent pair.
using Avalonia.Media;

namespace SukiUI.Models;

public class SukiColorTheme(string displayName, Color primary, Color accent)
{
    public string DisplayName { get; } = displayName;

    public Color Primary { get; } = primary;

    public Color Accent { get; } = accent;
}
