// Stand-in for SukiUI.Controls.GlassCard: a content card drawn on SukiCardBackground (its look is in SukiTheme.axaml).
using Avalonia.Controls;

namespace SukiUI.Controls;

public class GlassCard : ContentControl
{
}
