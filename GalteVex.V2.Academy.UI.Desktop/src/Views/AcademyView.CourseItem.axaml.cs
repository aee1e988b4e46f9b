/*
 * Builds, in code rather than markup, the visual for one course entry: an expander whose header
 * shows the title, summary and progress status, and whose body lists the course's units. Each
 * element gets its values through bindings to property names on the item's data context. Accent
 * colours come from a theme resource that the controls keep watching.
 */
namespace GalteVex.V2.Academy.UI.Desktop.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

public partial class AcademyView : UserControl
{
    private static Control CreateCourseItem()
    {
        // Shown only while IsFinished is true, next to the progress text rather than in place of
        // it.
        var finishedIcon = new MaterialIcon
        {
            Kind = MaterialIconKind.CheckCircle,
            Width = 14,
            Height = 14,
            VerticalAlignment = VerticalAlignment.Center,
            [!Visual.IsVisibleProperty] = new Binding("IsFinished"),
        };
        // Binding to the resource observable instead of reading the resource once lets the colour
        // follow theme changes after the control is built.
        finishedIcon.Bind(TemplatedControl.ForegroundProperty, finishedIcon.GetResourceObservable("SukiPrimaryColor"));

        var progressText = new TextBlock
        {
            Opacity = 0.7,
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding("ProgressDisplay"),
        };

        // Hidden until IsStarted is true, so a course that has not been started shows only
        // ProgressDisplay.
        var percentText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding("ProgressPercentDisplay"),
            [!Visual.IsVisibleProperty] = new Binding("IsStarted"),
        };
        percentText.Bind(TextBlock.ForegroundProperty, percentText.GetResourceObservable("SukiPrimaryColor"));

        var progressRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        progressRow.Children.Add(finishedIcon);
        progressRow.Children.Add(progressText);
        progressRow.Children.Add(percentText);

        var timeText = new TextBlock
        {
            Opacity = 0.55,
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Right,
            [!TextBlock.TextProperty] = new Binding("TimeDisplay"),
            [!Visual.IsVisibleProperty] = new Binding("TimeDisplay") { Converter = ObjectConverters.IsNotNull },
        };

        var statusPanel = new StackPanel
        {
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        DockPanel.SetDock(statusPanel, Dock.Right);
        statusPanel.Children.Add(progressRow);
        statusPanel.Children.Add(timeText);

        var titlePanel = new StackPanel();
        titlePanel.Children.Add(new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            [!TextBlock.TextProperty] = new Binding("Title"),
        });
        titlePanel.Children.Add(new TextBlock
        {
            Opacity = 0.7,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding("Summary"),
        });

        var header = new DockPanel();
        // A DockPanel by default fills leftover space with its last child, so statusPanel must be
        // added before titlePanel; if the order were swapped, the status column would stretch and
        // the title would be pushed aside.
        header.Children.Add(statusPanel);
        header.Children.Add(titlePanel);

        var units = new ItemsControl
        {
            Margin = new Thickness(8, 4, 0, 4),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateUnitItem()),
            [!ItemsControl.ItemsSourceProperty] = new Binding("Units"),
        };

        return new Expander
        {
            Margin = new Thickness(0, 0, 0, 8),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Header = header,
            Content = units,
        };
    }
}
