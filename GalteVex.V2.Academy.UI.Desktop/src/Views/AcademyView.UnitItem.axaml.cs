/*
 * Builds in code the visual tree for one academy unit and its lessons, with every value bound by
 * property name to the data context each item receives. BuildUnitItem lays out a header row with
 * the title, progress text and an optional remaining-time label, followed by a list whose item
 * template calls BuildUnitLessonItem for each entry in the unit's Lessons. Each lesson becomes a
 * button that reaches up to the enclosing AcademyView's data context for its command and passes
 * the lesson itself as the parameter. The service provider is handed down to the lesson builder,
 * which does not read it.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Material.Icons;
using Material.Icons.Avalonia;

namespace GalteVex.V2.Academy.UI.Desktop.Views;

public partial class AcademyView : UserControl
{
    private partial class UnitItemBuilder
    {
        /// <summary>
        /// Shown for completed lessons; the open-lesson icon takes its place otherwise.
        /// </summary>
        private const MaterialIconKind CompletedLessonIcon = MaterialIconKind.CheckCircle;
        private const MaterialIconKind OpenLessonIcon = MaterialIconKind.BookOpenPageVariantOutline;

        /// <summary>
        /// ReflectionBinding looks property names up at runtime on the unit object, so these names
        /// are not checked at compile time.
        /// </summary>
        public static object BuildUnitItem(IServiceProvider services)
        {
            var root = new StackPanel
            {
                Margin = new Thickness(0, 4, 0, 4)
            };

            var header = new DockPanel();
            root.Children.Add(header);

            var status = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The status panel is added before the title, so it docks right and the title, added
            // last, fills the remaining width.
            DockPanel.SetDock(status, Dock.Right);
            header.Children.Add(status);

            var remainingTime = new TextBlock
            {
                Opacity = 0.5,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            remainingTime.Bind(TextBlock.TextProperty, new ReflectionBinding("RemainingTimeDisplay"));
            // The label is hidden when RemainingTimeDisplay is null, so a unit without that value
            // takes no room in the status row.
            remainingTime.Bind(Visual.IsVisibleProperty, new ReflectionBinding("RemainingTimeDisplay")
            {
                Converter = ObjectConverters.IsNotNull
            });
            status.Children.Add(remainingTime);

            var progress = new TextBlock
            {
                Opacity = 0.6,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            progress.Bind(TextBlock.TextProperty, new ReflectionBinding("ProgressDisplay"));
            status.Children.Add(progress);

            var title = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = 13
            };
            title.Bind(TextBlock.TextProperty, new ReflectionBinding("Title"));
            header.Children.Add(title);

            // The template ignores its item argument and builds a fresh lesson button, which gets
            // the lesson as its inherited DataContext.
            var lessons = new ItemsControl
            {
                Margin = new Thickness(8, 4, 0, 0),
                ItemTemplate = new FuncDataTemplate<object>((item, scope) => (Control)BuildUnitLessonItem(services))
            };
            lessons.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Lessons"));
            root.Children.Add(lessons);

            return root;
        }

        public static object BuildUnitLessonItem(IServiceProvider services)
        {
            var button = new Button
            {
                Padding = new Thickness(6, 4, 6, 4),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            button.Classes.Add("Basic");
            // The lesson object does not hold the command, so the binding walks up to the nearest
            // AcademyView and reads OpenLessonCommand from that view's DataContext.
            button.Bind(Button.CommandProperty, new ReflectionBinding("DataContext.OpenLessonCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(AcademyView)
                }
            });
            // A binding with no path passes the whole lesson object as the command parameter.
            button.Bind(Button.CommandParameterProperty, new ReflectionBinding());
            // Gives assistive technology the lesson title as the button's name, because the
            // button's content is a panel of icons and text.
            button.Bind(AutomationProperties.NameProperty, new ReflectionBinding("Title"));

            var content = new DockPanel();
            button.Content = content;

            var completedIcon = new MaterialIcon
            {
                Width = 16,
                Height = 16,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Kind = CompletedLessonIcon
            };
            DockPanel.SetDock(completedIcon, Dock.Left);
            // Only one of the two icons shows at a time: this one when Completed is true, the next
            // one through the negated path "!Completed".
            completedIcon.Bind(Visual.IsVisibleProperty, new ReflectionBinding("Completed"));
            // The theme resource may arrive as a Color, so ToBrush wraps it before it reaches
            // Foreground, and the observable pushes a new value if the resource changes.
            completedIcon.Bind(TemplatedControl.ForegroundProperty, completedIcon.GetResourceObservable("SukiPrimaryColor", ToBrush));
            content.Children.Add(completedIcon);

            var openIcon = new MaterialIcon
            {
                Width = 16,
                Height = 16,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Kind = OpenLessonIcon
            };
            DockPanel.SetDock(openIcon, Dock.Left);
            openIcon.Bind(Visual.IsVisibleProperty, new ReflectionBinding("!Completed"));
            content.Children.Add(openIcon);

            var apps = new TextBlock
            {
                Opacity = 0.5,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Docked right before the title is added, so the title fills and wraps in the space
            // between the icon and the apps text.
            DockPanel.SetDock(apps, Dock.Right);
            apps.Bind(TextBlock.TextProperty, new ReflectionBinding("AppsDisplay"));
            apps.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasApps"));
            content.Children.Add(apps);

            var title = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            title.Bind(TextBlock.TextProperty, new ReflectionBinding("Title"));
            content.Children.Add(title);

            return button;
        }

        /// <summary>
        /// A Color becomes an immutable solid brush; any other value, including a brush or null, is
        /// returned unchanged.
        /// </summary>
        private static object? ToBrush(object? value)
        {
            return value is Color color ? new ImmutableSolidColorBrush(color) : value;
        }
    }
}
