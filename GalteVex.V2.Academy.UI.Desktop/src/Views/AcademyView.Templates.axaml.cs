/*
 * Builds the academy view's item templates in code rather than XAML. The templates cover profile
 * rows, plain display text, lesson buttons laid out in wrapping panels, and rounded tag chips. The
 * constructor fills the layout and then queues a refresh on the UI thread. The static builder
 * methods at the end wrap each template's Build call, so every call returns a fresh control tree.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Threading;
using GalteVex.V2.Academy.UI.Desktop.ViewModels;
using Material.Icons;
using Material.Icons.Avalonia;

namespace GalteVex.V2.Academy.UI.Desktop.Views;

public partial class AcademyView : UserControl
{
    private const MaterialIconKind LessonIconKind = MaterialIconKind.PlayCircleOutline;

    /// <summary>
    /// Each item must expose a Profile with Name and BandId. The band id sits beside the name,
    /// dimmed and smaller.
    /// </summary>
    internal static readonly FuncDataTemplate<object> ProfileItemTemplate = new((_, _) => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 8,
        Children =
        {
            new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Profile.Name"),
                VerticalAlignment = VerticalAlignment.Center
            },
            new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Profile.BandId"),
                Opacity = 0.55,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            }
        }
    });

    internal static readonly FuncDataTemplate<object> DisplayItemTemplate = new((_, _) => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding("Display")
    });

    /// <summary>
    /// A WrapPanel lets lessons flow onto new rows when the width runs out, and each Build call
    /// creates a separate panel.
    /// </summary>
    internal static readonly FuncTemplate<Panel?> LessonsPanelTemplate = new(() => new WrapPanel());

    /// <summary>
    /// The item's own DataContext is the lesson, so the command binding climbs to the nearest
    /// ItemsControl and takes OpenLessonCommand from its DataContext. The empty CommandParameter
    /// binding passes the lesson itself, and Title also serves as the automation name.
    /// </summary>
    internal static readonly FuncDataTemplate<object> LessonItemTemplate = new((_, _) => new Button
    {
        Margin = new Thickness(0, 0, 8, 8),
        Padding = new Thickness(12, 8, 12, 8),
        [!Button.CommandProperty] = new Binding("DataContext." + nameof(AcademyViewModel.OpenLessonCommand))
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        },
        [!Button.CommandParameterProperty] = new Binding(),
        [!AutomationProperties.NameProperty] = new Binding("Title"),
        Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new MaterialIcon
                {
                    Kind = LessonIconKind,
                    Width = 16,
                    Height = 16,
                    VerticalAlignment = VerticalAlignment.Center
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Title"),
                    VerticalAlignment = VerticalAlignment.Center
                }
            }
        }
    });

    internal static readonly FuncTemplate<Panel?> TagsPanelTemplate = new(() => new WrapPanel());

    internal static readonly FuncDataTemplate<object> TagItemTemplate = new((_, _) =>
    {
        var border = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(0, 0, 8, 8),
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding(),
                FontSize = 12
            }
        };
        // Binding to the resource observable keeps the background in step with the
        // SukiPrimaryColor10 resource as it resolves from the border's place in the tree.
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable("SukiPrimaryColor10"));
        return border;
    });

    public AcademyView(IServiceProvider services)
    {
        PopulateLayout(services, this);
        // InvokeAsync runs after the constructor returns, by which time DataContext may be set. If
        // it is not an AcademyViewModel, no refresh happens, and the returned operation is
        // discarded.
        _ = Dispatcher.UIThread.InvokeAsync(() => { if (DataContext is AcademyViewModel vm) vm.RefreshCommand.Execute(null); });
    }

    // The builders PopulateLayout names, over the templates above and the course and unit pieces.
    private static Control BuildProfileItem(IServiceProvider services) => ProfileItemTemplate.Build(null)!;
    /// <summary>
    /// Build(null) passes no data, so bindings take their values from whatever DataContext the host
    /// container assigns.
    /// </summary>
    private static Control BuildBandItem(IServiceProvider services) => DisplayItemTemplate.Build(null)!;
    private static Panel? BuildRecommendedItemsPanel(IServiceProvider services) => LessonsPanelTemplate.Build();
    private static Control BuildRecommendedItem(IServiceProvider services) => LessonItemTemplate.Build(null)!;
    private static Panel? BuildFocusAreaItemsPanel(IServiceProvider services) => TagsPanelTemplate.Build();
    private static Control BuildFocusAreaItem(IServiceProvider services) => TagItemTemplate.Build(null)!;
    private static Control BuildCourseItem(IServiceProvider services) => CreateCourseItem();
    private static Control CreateUnitItem() => (Control)UnitItemBuilder.BuildUnitItem(null!);
}
