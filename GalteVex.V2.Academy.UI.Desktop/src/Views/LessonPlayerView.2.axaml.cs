using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalteVex.V2.Academy.UI.Desktop.ViewModels;

namespace GalteVex.V2.Academy.UI.Desktop.Views;

/// <summary>
/// The in-lesson reading + practice shell over a <see cref="LessonPlayerViewModel"/>:
/// one read-only flow of lesson blocks, each block kind rendered by its own
/// data template.
/// </summary>
public class LessonPlayerView : UserControl
{
    public LessonPlayerView()
    {
        // Loads the paired XAML, whose data templates pick the rendering for paragraph and quiz
        // blocks by block type.
        AvaloniaXamlLoader.Load(this);
    }
}
