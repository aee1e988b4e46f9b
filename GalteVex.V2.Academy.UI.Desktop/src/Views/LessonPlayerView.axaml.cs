/*
 * Builds the lesson player's step card in code, and copies the lesson's generation prompt to the
 * clipboard on request. Each control binds by property name to its item's data context through
 * reflection bindings. So names such as RunCommand, ShowAppCard or AppIsInstalled must exist on
 * whatever object the list item holds, and nothing checks them at compile time. Localized text
 * goes through TrExtension and theme colours through DynamicResourceExtension. Both are resolved
 * with the service provider handed to the constructor, which is threaded down through every
 * builder helper.
 */
using System;
using GalteVex.V2.Academy.UI.Desktop.ViewModels;
using GalteVex.V2.UI.Controls;
using SukiUI.Controls;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using GalteVex.V2.Localization;
using Material.Icons;
using Material.Icons.Avalonia;

namespace GalteVex.V2.Academy.UI.Desktop.Views;

public partial class LessonPlayerView : UserControl
{
    public LessonPlayerView()
    {
        // Loads the markup only; this constructor installs no step-card template on the activities
        // list.
        InitializeComponent();
    }

    /// <summary>The player as the Academy page hosts it: each hands-on activity shows as a step card.</summary>
    public LessonPlayerView(IServiceProvider services) : this()
    {
        // Chaining to this() runs InitializeComponent first, so ActivitiesList exists before its
        // template is replaced. The factory ignores the item it is given and builds a fresh card
        // each time, and the ItemsControl's data context drives all of the card's bindings. The
        // provider is captured by the closure, so every card resolves translations and resources
        // through the same provider.
        ActivitiesList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildStepCard(services));
    }

    /// <summary>Copies the prompt that generates the missing lesson content.</summary>
    private async void OnCopyPromptClick(object? sender, RoutedEventArgs e)
    {
        // Does nothing when the data context is not a LessonPlayerViewModel or the view has no top
        // level yet, because without a top level there is no clipboard to write to.
        if (DataContext is LessonPlayerViewModel vm && TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
            await clipboard.SetTextAsync(vm.GenerationPrompt());
    }

    /// <summary>One storyboard panel, told in words.</summary>
    private static Control BuildStoryboardItem(IServiceProvider serviceProvider)
    {
        // The provider is unused here; each storyboard entry is rendered only as its Caption text.
        var caption = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13 };
        caption.Bind(TextBlock.TextProperty, new ReflectionBinding("Caption"));
        return caption;
    }

    private static Control BuildStepCard(IServiceProvider serviceProvider)
    {
        var runDemoButton = new Button();
        // The button is docked right and added first, so the title stack added after it, as the
        // DockPanel's last child, fills the remaining width.
        DockPanel.SetDock(runDemoButton, Dock.Right);
        runDemoButton.Classes.Add("Flat");
        runDemoButton.Bind(Button.CommandProperty, new ReflectionBinding("RunCommand"));
        // When the item cannot run a demo, the button is hidden rather than disabled.
        runDemoButton.Bind(Visual.IsVisibleProperty, new ReflectionBinding("CanRunDemo"));
        // The button's content is a panel holding an icon and a label, so the accessible name is
        // set separately from the same translation key.
        BindTr(runDemoButton, AutomationProperties.NameProperty, new TrExtension("Academy.Lesson.RunDemo"), serviceProvider);
        runDemoButton.Content = BuildIconLabel(MaterialIconKind.Play, 16, new TrExtension("Academy.Lesson.RunDemo"), serviceProvider);

        var titleText = new TextBlock { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        titleText.Bind(TextBlock.TextProperty, new ReflectionBinding("Title"));

        var appNameText = new TextBlock { Opacity = 0.6, FontSize = 12 };
        appNameText.Bind(TextBlock.TextProperty, new ReflectionBinding("AppDisplayName"));
        // IsNotNull hides the line only when AppDisplayName is null; an empty string still leaves
        // the line visible.
        appNameText.Bind(Visual.IsVisibleProperty, new ReflectionBinding("AppDisplayName") { Converter = ObjectConverters.IsNotNull });

        var header = new DockPanel();
        header.Children.Add(runDemoButton);
        header.Children.Add(new StackPanel { Children = { titleText, appNameText } });

        var appCard = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(12) };
        appCard.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowAppCard"));
        // Bound as a dynamic resource, so the background follows theme resource changes after the
        // card is built.
        BindResource(appCard, Border.BackgroundProperty, "SukiPrimaryColor10", serviceProvider);
        appCard.Child = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                BuildAppStatusRow(serviceProvider),
                BuildAppActionsRow(serviceProvider)
            }
        };

        // A nested list with its own template, bound to the current item's Storyboard collection.
        var storyboard = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildStoryboardItem(serviceProvider))
        };
        storyboard.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Storyboard"));
        storyboard.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowStoryboard"));

        // The order of children in the stack is the top-to-bottom order on the card: header,
        // instructions, status detail, app card, then storyboard.
        return new GlassCard
        {
            Margin = new Thickness(0, 0, 0, 8),
            Padding = new Thickness(14),
            Content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    header,
                    BuildMarkdown("Instructions"),
                    BuildMarkdown("StatusDetail"),
                    appCard,
                    storyboard
                }
            }
        };
    }

    /// <summary>
    /// A row of state icons beside the app message, each icon shown or hidden by its own flag on
    /// the item.
    /// </summary>
    private static Control BuildAppStatusRow(IServiceProvider serviceProvider)
    {
        var messageText = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13 };
        messageText.Bind(TextBlock.TextProperty, new ReflectionBinding("AppCardMessage"));

        var comingSoonText = new TextBlock { FontSize = 11, FontWeight = FontWeight.SemiBold };
        BindTr(comingSoonText, TextBlock.TextProperty, new TrExtension("Academy.Lesson.AppComingSoon") { Default = "Coming soon" }, serviceProvider);
        BindResource(comingSoonText, TextBlock.ForegroundProperty, "SukiPrimaryColor", serviceProvider);

        var comingSoonBadge = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 2, 8, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = comingSoonText
        };
        // This badge uses the same AppIsComingSoon flag as the clock icon, so the two appear
        // together.
        comingSoonBadge.Bind(Visual.IsVisibleProperty, new ReflectionBinding("AppIsComingSoon"));
        BindResource(comingSoonBadge, Border.BackgroundProperty, "SukiCardBackground", serviceProvider);

        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                BuildStateIcon(MaterialIconKind.CheckCircle, "AppIsInstalled", serviceProvider),
                BuildStateIcon(MaterialIconKind.DownloadCircleOutline, "AppIsMissing", serviceProvider),
                BuildStateIcon(MaterialIconKind.ClockOutline, "AppIsComingSoon", serviceProvider),
                BuildStateIcon(MaterialIconKind.HelpCircleOutline, "AppStateUnknown", serviceProvider),
                new StackPanel { Spacing = 4, Children = { messageText, comingSoonBadge } }
            }
        };
    }

    private static Control BuildAppActionsRow(IServiceProvider serviceProvider)
    {
        var openAppButton = new Button();
        openAppButton.Classes.Add("Flat");
        openAppButton.Bind(Visual.IsVisibleProperty, new ReflectionBinding("AppIsInstalled"));
        // The leading "!" negates the bound value, so the button stays visible but is disabled
        // while IsAppBusy is true.
        openAppButton.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("!IsAppBusy"));
        openAppButton.Bind(Button.CommandProperty, new ReflectionBinding("OpenAppCommand"));
        BindTr(openAppButton, AutomationProperties.NameProperty, new TrExtension("Academy.Lesson.OpenApp") { Default = "Open the app" }, serviceProvider);
        openAppButton.Content = BuildIconLabel(MaterialIconKind.OpenInNew, 14, new TrExtension("Academy.Lesson.OpenApp") { Default = "Open the app" }, serviceProvider);

        var getAppButton = new Button();
        getAppButton.Classes.Add("Flat");
        getAppButton.Bind(Visual.IsVisibleProperty, new ReflectionBinding("CanGetApp"));
        getAppButton.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("!IsAppBusy"));
        getAppButton.Bind(Button.CommandProperty, new ReflectionBinding("GetAppCommand"));
        BindTr(getAppButton, AutomationProperties.NameProperty, new TrExtension("Academy.Lesson.GetApp") { Default = "Get the app" }, serviceProvider);
        getAppButton.Content = BuildIconLabel(MaterialIconKind.Download, 14, new TrExtension("Academy.Lesson.GetApp") { Default = "Get the app" }, serviceProvider);

        var recheckButton = new Button();
        recheckButton.Bind(Visual.IsVisibleProperty, new ReflectionBinding("CanRecheckApp"));
        // The command comes from the data context of the nearest ItemsControl ancestor, not from
        // the item itself. The storyboard list is a sibling of this button, not an ancestor, so
        // that ancestor is the list hosting the cards. No command parameter is bound, so the
        // command cannot tell which card invoked it.
        recheckButton.Bind(Button.CommandProperty, new ReflectionBinding("DataContext.RecheckAppsCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        // Unlike the other buttons, the content here is the localized text alone, with no icon.
        BindTr(recheckButton, ContentControl.ContentProperty, new TrExtension("Academy.Lesson.RecheckApp") { Default = "I have installed it" }, serviceProvider);
        BindTr(recheckButton, AutomationProperties.NameProperty, new TrExtension("Academy.Lesson.RecheckApp") { Default = "I have installed it" }, serviceProvider);

        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { openAppButton, getAppButton, recheckButton }
        };
    }

    /// <summary>
    /// Pairs an icon with a localized label, both centred vertically so they line up inside a
    /// button.
    /// </summary>
    private static Control BuildIconLabel(MaterialIconKind kind, double iconSize, TrExtension text, IServiceProvider serviceProvider)
    {
        var icon = new MaterialIcon
        {
            Kind = kind,
            Width = iconSize,
            Height = iconSize,
            VerticalAlignment = VerticalAlignment.Center
        };

        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        BindTr(label, TextBlock.TextProperty, text, serviceProvider);

        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { icon, label }
        };
    }

    /// <summary>
    /// Top alignment and the 1-pixel top margin keep the icon level with the first line of the
    /// message, even when the message wraps onto several lines.
    /// </summary>
    private static Control BuildStateIcon(MaterialIconKind kind, string visibilityPath, IServiceProvider serviceProvider)
    {
        var icon = new MaterialIcon
        {
            Width = 18,
            Height = 18,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 0, 0),
            Kind = kind
        };
        icon.Bind(Visual.IsVisibleProperty, new ReflectionBinding(visibilityPath));
        BindResource(icon, TemplatedControl.ForegroundProperty, "SukiPrimaryColor", serviceProvider);
        return icon;
    }

    /// <summary>
    /// The same path drives both the content and the visibility, so the view collapses whenever
    /// that property is null.
    /// </summary>
    private static MarkdownView BuildMarkdown(string path)
    {
        var view = new MarkdownView();
        view.Bind(MarkdownView.MarkdownProperty, new ReflectionBinding(path));
        view.Bind(Visual.IsVisibleProperty, new ReflectionBinding(path) { Converter = ObjectConverters.IsNotNull });
        return view;
    }

    private static void BindTr(AvaloniaObject target, AvaloniaProperty property, TrExtension text, IServiceProvider serviceProvider)
    {
        // The translation may come back as a binding, which keeps the property updated, or as a
        // plain value. Either way it lands on the property: a binding through Bind, anything else
        // through SetValue as a local value.
        var value = text.ProvideValue(serviceProvider);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string resourceKey, IServiceProvider serviceProvider)
    {
        // The result of ProvideValue is passed straight to Bind, so the property tracks the
        // resource key rather than holding a one-time copy of the colour.
        target.Bind(property, new DynamicResourceExtension(resourceKey).ProvideValue(serviceProvider));
    }
}
