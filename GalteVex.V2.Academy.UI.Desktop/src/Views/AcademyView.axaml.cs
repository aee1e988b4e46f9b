/*
 * Builds the Academy page's control tree in code: a root grid whose two children, a scrollable
 * catalog page and a lesson player, share one cell and are switched by the view model's
 * IsLessonOpen flag. PopulateLayout creates each section in turn (profile switcher, delete
 * confirmation, add/edit form, progress, adult guidance, recommended lessons, focus areas,
 * courses) and binds it to view-model properties by path string through ReflectionBinding. Named
 * controls go into one NameScope, which is attached to the view and completed only after every
 * section exists. All visible text passes through ApplyTr, which turns a localization key and
 * optional fallback into either a binding or a fixed value, and CreateProfileActionButton builds
 * the three icon buttons beside the profile picker.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalteVex.V2.Academy;
using GalteVex.V2.AppCatalog;
using GalteVex.V2.AppLauncher;
using GalteVex.V2.Assistant;
using GalteVex.V2.Assistant.Companion.AppUse;
using GalteVex.V2.Capabilities;
using GalteVex.V2.VoiceGeneration.Core;
using GalteVex.V2.Localization;
using GalteVex.V2.UI;
using GalteVex.V2.UI.Desktop;
using GalteVex.V2.UI.Desktop.Views;
using GalteVex.V2.Academy.UI.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Material.Icons.Avalonia;
using Material.Icons;
using SukiUI.Controls;

namespace GalteVex.V2.Academy.UI.Desktop.Views;

/// <summary>
/// Hosts <see cref="LessonPlayerView"/> next to the learner profiles, progress and catalog.
/// </summary>
public partial class AcademyView : UserControl
{
    /// <summary>
    /// Replaces the view's Content with a freshly built tree. Every ReflectionBinding path is a
    /// plain string resolved against the DataContext at run time, so renaming a view-model property
    /// is not caught at compile time.
    /// </summary>
    private static void PopulateLayout(IServiceProvider services, AcademyView view)
    {
        // Collects the controls that need to be found by name; each registered name must be
        // distinct, and the scope is only attached to the view at the very end.
        var names = new NameScope();

        // The root Grid has no row or column definitions, so the catalog scroller and the lesson
        // player overlap in the same cell and their visibility bindings decide which one is seen.
        var root = new Grid();
        view.Content = root;

        var catalogScroller = new ScrollViewer();
        root.Children.Add(catalogScroller);
        // The "!" prefix negates the flag, so the catalog hides exactly when the player's own
        // visibility binding further down shows it.
        catalogScroller.Bind(Visual.IsVisibleProperty, new ReflectionBinding("!IsLessonOpen"));

        // MaxWidth keeps the page at most 1100 units wide on large windows, with a 24-unit margin
        // around it.
        var page = new StackPanel { Margin = new Thickness(24), Spacing = 16, MaxWidth = 1100 };
        catalogScroller.Content = page;

        // Learner profiles
        var profileCard = new GlassCard { Padding = new Thickness(16) };
        page.Children.Add(profileCard);
        var profileStack = new StackPanel { Spacing = 10 };
        profileCard.Content = profileStack;

        var profilesTitle = new TextBlock { FontSize = 18, FontWeight = FontWeight.SemiBold };
        profileStack.Children.Add(profilesTitle);
        // No fallback is passed, so this title depends entirely on the localization key resolving.
        ApplyTr(services, profilesTitle, TextBlock.TextProperty, "Academy.Profiles.Title");

        // Three columns: the label and the action buttons size to content, and the picker takes
        // whatever width is left.
        var switcher = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 10 };
        profileStack.Children.Add(switcher);
        // The picker row only appears once HasActiveProfile is true; the add/edit form below is
        // outside this row and has its own visibility flag.
        switcher.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasActiveProfile"));

        var switchLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(switchLabel, 0);
        switcher.Children.Add(switchLabel);
        ApplyTr(services, switchLabel, TextBlock.TextProperty, "Academy.Profiles.Switch");

        var profilePicker = new ComboBox
        {
            Name = "ProfilePicker",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinWidth = 200,
            MaxWidth = 360,
        };
        Grid.SetColumn(profilePicker, 1);
        switcher.Children.Add(profilePicker);
        // Registered so the picker can be looked up by name through the view's name scope.
        names.Register("ProfilePicker", profilePicker);
        profilePicker.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Profiles"));
        // SelectedItem binds two-way by default, so choosing an entry writes back to
        // SelectedProfile.
        profilePicker.Bind(SelectingItemsControl.SelectedItemProperty, new ReflectionBinding("SelectedProfile"));
        ApplyTr(services, profilePicker, AutomationProperties.NameProperty, "Academy.Profiles.Switch");
        // The template ignores its item and name-scope arguments; BuildProfileItem builds a new
        // control for each item, and that control's bindings resolve against the item as its
        // DataContext.
        profilePicker.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildProfileItem(services));

        var profileActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(profileActions, 2);
        switcher.Children.Add(profileActions);

        // Add has no enabled path, so only its command's own CanExecute can disable it; Edit and
        // Delete also depend on HasSelectedProfile. Delete is left untinted and calls
        // RequestDeleteProfileCommand, which drives the confirmation panel rather than the confirm
        // command.
        profileActions.Children.Add(CreateProfileActionButton(services, names, "AddProfileButton", "AddProfileCommand", null,
            "Academy.Profiles.Add", "Add a learner", MaterialIconKind.AccountPlus, tinted: true));
        profileActions.Children.Add(CreateProfileActionButton(services, names, "EditProfileButton", "EditProfileCommand", "HasSelectedProfile",
            "Academy.Profiles.Edit", "Change name or age group", MaterialIconKind.Pencil, tinted: true));
        profileActions.Children.Add(CreateProfileActionButton(services, names, "DeleteProfileButton", "RequestDeleteProfileCommand", "HasSelectedProfile",
            "Academy.Profiles.Delete", "Delete this learner", MaterialIconKind.TrashCanOutline, tinted: false));

        // Delete confirmation
        var deleteConfirm = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(12) };
        profileStack.Children.Add(deleteConfirm);
        // The warning panel is shown only while IsConfirmingDelete is true; removal itself is
        // bound to ConfirmDeleteProfileCommand on the button below.
        deleteConfirm.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsConfirmingDelete"));
        // Using a resource observable rather than a one-time lookup lets the background follow
        // theme changes.
        deleteConfirm.Bind(Border.BackgroundProperty, deleteConfirm.GetResourceObservable("SukiCardBackground"));

        var deleteStack = new StackPanel { Spacing = 10 };
        deleteConfirm.Child = deleteStack;

        var deleteText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        deleteStack.Children.Add(deleteText);
        // The fallback text is used when the key has no translation.
        ApplyTr(services, deleteText, TextBlock.TextProperty, "Academy.Profiles.DeleteConfirm",
            "Delete this learner? Their lesson progress and quiz results are removed and cannot be brought back.");

        var deleteButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        deleteStack.Children.Add(deleteButtons);

        var confirmDelete = new Button { Name = "ConfirmDeleteButton" };
        deleteButtons.Children.Add(confirmDelete);
        names.Register("ConfirmDeleteButton", confirmDelete);
        confirmDelete.Classes.Add("Flat");
        confirmDelete.Bind(Button.CommandProperty, new ReflectionBinding("ConfirmDeleteProfileCommand"));
        ApplyTr(services, confirmDelete, ContentControl.ContentProperty, "Academy.Profiles.DeleteConfirmAction", "Delete");
        // The accessible name is set separately from Content so screen readers announce the same
        // label as the visible text.
        ApplyTr(services, confirmDelete, AutomationProperties.NameProperty, "Academy.Profiles.DeleteConfirmAction", "Delete");

        // The cancel button has no name and is not registered, so it cannot be looked up by name.
        var cancelDelete = new Button();
        deleteButtons.Children.Add(cancelDelete);
        cancelDelete.Bind(Button.CommandProperty, new ReflectionBinding("CancelDeleteProfileCommand"));
        ApplyTr(services, cancelDelete, ContentControl.ContentProperty, "Common.Cancel", "Cancel");

        // Add / edit form
        var editForm = new StackPanel { Spacing = 8 };
        profileStack.Children.Add(editForm);
        // One form serves both adding and editing; IsEditingExistingProfile, bound further down,
        // is what tells the two cases apart.
        editForm.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsEditingProfile"));

        var nameLabel = new TextBlock { Opacity = 0.8 };
        editForm.Children.Add(nameLabel);
        ApplyTr(services, nameLabel, TextBlock.TextProperty, "Academy.Profiles.NameLabel");

        var nameBox = new TextBox
        {
            Name = "ProfileNameBox",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinWidth = 260,
            MaxWidth = 420,
            FontSize = 14,
            Padding = new Thickness(10, 8, 10, 8),
        };
        editForm.Children.Add(nameBox);
        names.Register("ProfileNameBox", nameBox);
        // TextBox.Text binds two-way by default, so each edit updates EditProfileName as the user
        // types.
        nameBox.Bind(TextBox.TextProperty, new ReflectionBinding("EditProfileName"));
        ApplyTr(services, nameBox, TextBox.WatermarkProperty, "Academy.Profiles.NameWatermark", "First name is enough");
        ApplyTr(services, nameBox, AutomationProperties.NameProperty, "Academy.Profiles.NameLabel");

        var bandLabel = new TextBlock { Opacity = 0.8 };
        editForm.Children.Add(bandLabel);
        ApplyTr(services, bandLabel, TextBlock.TextProperty, "Academy.Profiles.BandLabel");

        var bandPicker = new ComboBox
        {
            Name = "ProfileBandPicker",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinWidth = 260,
            MaxWidth = 420,
        };
        editForm.Children.Add(bandPicker);
        names.Register("ProfileBandPicker", bandPicker);
        bandPicker.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("AgeBands"));
        // Two-way by default, so picking an age band writes back to EditProfileBand.
        bandPicker.Bind(SelectingItemsControl.SelectedItemProperty, new ReflectionBinding("EditProfileBand"));
        ApplyTr(services, bandPicker, AutomationProperties.NameProperty, "Academy.Profiles.BandLabel");
        // Each band entry's appearance comes from BuildBandItem, built per item like the profile
        // entries.
        bandPicker.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildBandItem(services));

        var bandNote = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Opacity = 0.75,
            MaxWidth = 420,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        editForm.Children.Add(bandNote);
        // The note about kept progress appears only when an existing profile is edited, not when a
        // new one is added.
        bandNote.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsEditingExistingProfile"));
        ApplyTr(services, bandNote, TextBlock.TextProperty, "Academy.Profiles.BandChangeKeepsProgress",
            "Lessons already finished stay finished — changing the age group only changes which lessons are offered.");

        var editButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        editForm.Children.Add(editButtons);

        var saveProfile = new Button { Name = "SaveProfileButton" };
        editButtons.Children.Add(saveProfile);
        names.Register("SaveProfileButton", saveProfile);
        saveProfile.Classes.Add("Flat");
        saveProfile.Bind(Button.CommandProperty, new ReflectionBinding("SaveProfileCommand"));
        ApplyTr(services, saveProfile, ContentControl.ContentProperty, "Academy.Profiles.Save", "Save");
        ApplyTr(services, saveProfile, AutomationProperties.NameProperty, "Academy.Profiles.Save", "Save");

        var cancelEdit = new Button { Name = "CancelProfileEditButton" };
        editButtons.Children.Add(cancelEdit);
        names.Register("CancelProfileEditButton", cancelEdit);
        // Cancel can be hidden through CanCancelProfileEdit, while Save is always shown.
        cancelEdit.Bind(Visual.IsVisibleProperty, new ReflectionBinding("CanCancelProfileEdit"));
        cancelEdit.Bind(Button.CommandProperty, new ReflectionBinding("CancelProfileEditCommand"));
        ApplyTr(services, cancelEdit, ContentControl.ContentProperty, "Common.Cancel", "Cancel");

        // Progress
        var progressCard = new GlassCard { Padding = new Thickness(16) };
        page.Children.Add(progressCard);
        // The whole progress card depends on HasActiveProfile, like the switcher, recommended
        // lessons and courses.
        progressCard.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasActiveProfile"));

        var progressStack = new StackPanel { Spacing = 10 };
        progressCard.Content = progressStack;

        var progressHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 16 };
        progressStack.Children.Add(progressHeader);

        var progressTexts = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(progressTexts, 0);
        progressHeader.Children.Add(progressTexts);

        var progressTitle = new TextBlock { FontSize = 16, FontWeight = FontWeight.SemiBold };
        progressTexts.Children.Add(progressTitle);
        ApplyTr(services, progressTitle, TextBlock.TextProperty, "Academy.Progress.Title", "Your progress");

        var progressSummary = new TextBlock { Opacity = 0.75, FontSize = 12 };
        progressTexts.Children.Add(progressSummary);
        progressSummary.Bind(TextBlock.TextProperty, new ReflectionBinding("ProgressSummary"));

        var lastActivity = new TextBlock { Opacity = 0.6, FontSize = 12 };
        progressTexts.Children.Add(lastActivity);
        lastActivity.Bind(TextBlock.TextProperty, new ReflectionBinding("LastActivityText"));
        // IsNotNull hides the line only for null; an empty string would still leave an empty,
        // visible TextBlock.
        lastActivity.Bind(Visual.IsVisibleProperty, new ReflectionBinding("LastActivityText") { Converter = ObjectConverters.IsNotNull });

        var progressPercent = new TextBlock
        {
            FontSize = 30,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(progressPercent, 1);
        progressHeader.Children.Add(progressPercent);
        progressPercent.Bind(TextBlock.TextProperty, new ReflectionBinding("ProgressPercentText"));
        // The large percentage text takes the theme's primary colour and follows theme changes.
        progressPercent.Bind(TextBlock.ForegroundProperty, progressPercent.GetResourceObservable("SukiPrimaryColor"));

        var progressBar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 8 };
        progressStack.Children.Add(progressBar);
        // RangeBase.Value binds two-way by default, so OneWay keeps the bar from writing back into
        // ProgressPercent. With the 0–100 range, a ProgressPercent of 40 fills 40 percent of the
        // bar.
        progressBar.Bind(RangeBase.ValueProperty, new ReflectionBinding("ProgressPercent") { Mode = BindingMode.OneWay });

        var notStarted = new TextBlock { Opacity = 0.75, FontSize = 12, TextWrapping = TextWrapping.Wrap };
        progressStack.Children.Add(notStarted);
        // The not-started and all-done hints use separate flags, so the view model alone decides
        // whether they can appear together.
        notStarted.Bind(Visual.IsVisibleProperty, new ReflectionBinding("!HasAnyProgress"));
        ApplyTr(services, notStarted, TextBlock.TextProperty, "Academy.Progress.NotStarted",
            "Nothing finished yet — pick anything below and start wherever you like.");

        var allDone = new TextBlock { Opacity = 0.85, FontSize = 12, TextWrapping = TextWrapping.Wrap };
        progressStack.Children.Add(allDone);
        allDone.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsAllLessonsDone"));
        ApplyTr(services, allDone, TextBlock.TextProperty, "Academy.Progress.AllDone",
            "Every lesson for this age group is finished. Well done.");

        // Guidance for adults
        var guidance = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(12) };
        page.Children.Add(guidance);
        // Guidance depends on ShowAdultGuidance rather than HasActiveProfile, so it can appear
        // whether or not a profile is active.
        guidance.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowAdultGuidance"));
        guidance.Bind(Border.BackgroundProperty, guidance.GetResourceObservable("SukiPrimaryColor10"));

        var guidanceDock = new DockPanel();
        guidance.Child = guidanceDock;

        var guidanceIcon = new MaterialIcon
        {
            Kind = MaterialIconKind.AccountChildOutline,
            Width = 20,
            Height = 20,
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        guidanceDock.Children.Add(guidanceIcon);
        // The icon docks left and the text, as the last child, fills the remaining width.
        DockPanel.SetDock(guidanceIcon, Dock.Left);

        var guidanceText = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        guidanceDock.Children.Add(guidanceText);
        ApplyTr(services, guidanceText, TextBlock.TextProperty, "Academy.AdultGuidance");

        // Recommended lessons
        var recommended = new StackPanel { Spacing = 8 };
        page.Children.Add(recommended);
        recommended.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasActiveProfile"));

        var recommendedTitle = new TextBlock { FontSize = 16, FontWeight = FontWeight.SemiBold };
        recommended.Children.Add(recommendedTitle);
        ApplyTr(services, recommendedTitle, TextBlock.TextProperty, "Academy.Catalog.Recommended");

        var recommendedItems = new ItemsControl();
        recommended.Children.Add(recommendedItems);
        recommendedItems.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("RecommendedLessons"));
        // The FuncTemplate is called each time the ItemsControl needs a panel, so every
        // recommended list gets its own panel instance.
        recommendedItems.ItemsPanel = new FuncTemplate<Panel?>(() => BuildRecommendedItemsPanel(services));
        // Each recommended lesson is rendered by BuildRecommendedItem, with the lesson item as its
        // DataContext.
        recommendedItems.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildRecommendedItem(services));

        // Focus areas
        var focusAreas = new StackPanel { Spacing = 8 };
        page.Children.Add(focusAreas);
        // This section has its own HasFocusAreas flag instead of HasActiveProfile.
        focusAreas.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasFocusAreas"));

        var focusTitle = new TextBlock { FontSize = 16, FontWeight = FontWeight.SemiBold };
        focusAreas.Children.Add(focusTitle);
        ApplyTr(services, focusTitle, TextBlock.TextProperty, "Academy.Catalog.FocusAreas");

        var focusItems = new ItemsControl();
        focusAreas.Children.Add(focusItems);
        focusItems.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("FocusAreas"));
        // Focus areas get their own items panel from BuildFocusAreaItemsPanel, just as recommended
        // lessons do.
        focusItems.ItemsPanel = new FuncTemplate<Panel?>(() => BuildFocusAreaItemsPanel(services));
        focusItems.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildFocusAreaItem(services));

        // Courses
        var courses = new StackPanel { Spacing = 8 };
        page.Children.Add(courses);
        courses.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasActiveProfile"));

        var coursesTitle = new TextBlock { FontSize = 16, FontWeight = FontWeight.SemiBold };
        courses.Children.Add(coursesTitle);
        ApplyTr(services, coursesTitle, TextBlock.TextProperty, "Academy.Catalog.Courses");

        var courseItems = new ItemsControl();
        courses.Children.Add(courseItems);
        courseItems.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Courses"));
        // No ItemsPanel is set, so courses use the ItemsControl's default vertical stack.
        courseItems.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildCourseItem(services));

        // Lesson player
        var player = new LessonPlayerView(services);
        root.Children.Add(player);
        // The player's DataContext becomes the Player sub-view-model, so every binding inside the
        // player resolves against that object.
        player.Bind(StyledElement.DataContextProperty, new ReflectionBinding("Player"));
        // Because the player's DataContext is now Player, a plain "IsLessonOpen" path would look
        // on the wrong object. Using the view as Source and reading DataContext.IsLessonOpen takes
        // the flag from the Academy view model, mirroring the catalog's negated binding.
        player.Bind(Visual.IsVisibleProperty, new ReflectionBinding("DataContext.IsLessonOpen") { Source = view });

        // The scope is attached only after every control is registered, so name lookups on the
        // view find all of them.
        NameScope.SetNameScope(view, names);
        // Complete marks the scope as finished once all registrations are done.
        names.Complete();
    }

    /// <summary>
    /// Builds an icon-only button wired to a command path, and optionally an enabled path, and
    /// registers it under the given name in the shared scope.
    /// </summary>
    private static Button CreateProfileActionButton(
        IServiceProvider services,
        NameScope names,
        string name,
        string commandPath,
        string? enabledPath,
        string labelKey,
        string labelFallback,
        MaterialIconKind iconKind,
        bool tinted)
    {
        var button = new Button { Name = name };
        names.Register(name, button);
        button.Bind(Button.CommandProperty, new ReflectionBinding(commandPath));
        // With a null enabledPath, IsEnabled stays unbound and keeps its default of true.
        if (enabledPath != null)
            button.Bind(InputElement.IsEnabledProperty, new ReflectionBinding(enabledPath));
        // A transparent background, no border and a hand cursor make the button look like a
        // clickable icon.
        button.Background = Brushes.Transparent;
        button.BorderThickness = new Thickness(0);
        button.Padding = new Thickness(6);
        button.Cursor = new Cursor(StandardCursorType.Hand);
        // The button has only an icon as content, so the tooltip and the accessible name are the
        // only text that describe it, and both use the same key and fallback.
        ApplyTr(services, button, ToolTip.TipProperty, labelKey, labelFallback);
        ApplyTr(services, button, AutomationProperties.NameProperty, labelKey, labelFallback);

        var icon = new MaterialIcon { Kind = iconKind, Width = 18, Height = 18 };
        button.Content = icon;
        // Untinted icons keep the inherited foreground; tinted ones use the theme's primary
        // colour.
        if (tinted)
            icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("SukiPrimaryColor"));

        return button;
    }

    /// <summary>
    /// Creates the localization markup extension for the key, sets its Default when a fallback is
    /// given, and asks it for a value using the service provider. For example, ApplyTr(services,
    /// cancelDelete, ContentControl.ContentProperty, "Common.Cancel", "Cancel") gives a Default of
    /// "Cancel", so the button shows "Cancel" when the key has no translation.
    /// </summary>
    private static void ApplyTr(IServiceProvider services, AvaloniaObject target, AvaloniaProperty property, string key, string? fallback = null)
    {
        var tr = new TrExtension(key);
        if (fallback != null)
            tr.Default = fallback;

        var value = tr.ProvideValue(services);
        // A binding result is bound to the property so its value can change over time; any other
        // result is stored once with SetValue.
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
