using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.Logging;
using GalteVex.V2.Home.ViewModels;
using GalteVex.V2.UI.Controls;
using GalteVex.V2.UI.Desktop.Dialogs;
using GalteVex.V2.UI.Desktop.ViewModels;
using GalteVex.V2.UI.Dialogs;
using GalteVex.V2.UI.ViewModels;

namespace GalteVex.V2.UI.Desktop.Views;

/// <summary>
/// Settings view — Language, Time zone and Connection pickers plus the
/// registration / subscription / privacy cards. This code only handles the
/// interaction wiring (delete confirm, copy install ID, etc.).
/// </summary>
public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        var sw = Stopwatch.StartNew();
        InitializeComponent();
        // Stopwatch readings are cumulative, so the card wiring time is the difference: xaml=40
        // and cardsMs=55 log sharedCards=15.
        var xamlMs = sw.ElapsedMilliseconds;

        WireSharedManagementCards();
        var cardsMs = sw.ElapsedMilliseconds;

        DataContextChanged += OnDataContextChanged;
        AttachedToVisualTree += OnAttachedToVisualTree;
        DetachedFromVisualTree += OnDetachedFromVisualTree;
        // The stopwatch stops before the logger is resolved, so the logging lookup is not in the
        // total.
        sw.Stop();
        // Logging failures are swallowed so the constructor never fails over a perf message.
        try
        {
            var perfLog = ServiceLocator.Resolve<Microsoft.Extensions.Logging.ILogger<SettingsView>>();
            perfLog?.LogInformation(
                "[perf] SettingsView ctor: xaml={Xaml}ms, sharedCards={Cards}ms, total={Total}ms",
                xamlMs, cardsMs - xamlMs, sw.ElapsedMilliseconds);
        }
        catch { }
    }

    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Register the settings controls so the coachmark can find them.
        var registry = GalteVex.V2.AppUse.Desktop.ElementRegistry.Shared;
        // Only controls present in the XAML are registered; a missing name is skipped silently.
        if (this.FindControl<Control>("BaseThemeBox") is { } themeBox)
            registry.Register("settings.base-theme", themeBox);
        if (this.FindControl<Control>("UiScaleSlider") is { } scaleSlider)
            registry.Register("settings.ui-scale", scaleSlider);
        if (this.FindControl<Control>("AppServerUrlBox") is { } appServerUrlBox)
            registry.Register("settings.app-server-url", appServerUrlBox);
        if (this.FindControl<Control>("AppServerApiKeyBox") is { } appServerApiKeyBox)
            registry.Register("settings.app-server-api-key", appServerApiKeyBox);
        if (this.FindControl<Control>("AppServerApplyButton") is { } appServerApplyButton)
            registry.Register("settings.app-server-apply", appServerApplyButton);
        // The view subscribes only when its root is a Window whose DataContext is a
        // ShellViewModel; otherwise _shellListener stays null and detaching does nothing.
        if (((TopLevel.GetTopLevel(this) as Window)?.DataContext as ShellViewModel) is not { } shell) return;
        // The shell instance is kept so detaching unsubscribes from the same object, and the
        // shell's handler list stops referencing this view.
        _shellListener = shell;
        shell.HighlightSettingsSection += OnHighlightSection;
    }

    private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // This covers a detach with no matching subscription, e.g. when the root had no
        // ShellViewModel.
        if (_shellListener is null) return;
        _shellListener.HighlightSettingsSection -= OnHighlightSection;
        _shellListener = null;
    }

    /// <summary>
    /// Post queues the work on the UI thread, so the handler may run after the event returns and
    /// always touches controls from the UI thread.
    /// </summary>
    private void OnHighlightSection(object? sender, HighlightSettingsSectionEventArgs e)
        => Dispatcher.UIThread.Post(() =>
        {
            // The extra is applied before the card lookup, so a preselection still happens even if
            // the matching card is missing.
            ApplySectionExtra(e.Section, e.Extra);
            // Matching is case-insensitive; an unknown section yields null and nothing scrolls or
            // flashes.
            var card = e.Section.ToLowerInvariant() switch
            {
                "registration"  => this.FindControl<Control>("RegistrationCard"),
                "connections"   => FindFirstGlassCard(this.FindControl<ContentControl>("ConnectionPickerHost")),
                "free-pro"      => this.FindControl<Control>("RegistrationCard"),
                "privacy"       => this.FindControl<Control>("PrivacyCard"),
                _ => null,
            };
            if (card is null) return;

            card.BringIntoView();
            card.Classes.Add("flash");

            // Each highlight gets its own one-shot timer that stops on its first tick and clears
            // the flash class 1.5 s after it was added.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                card.Classes.Remove("flash");
            };
            timer.Start();
        });

    /// <summary>
    /// Handles section-specific extra values from the spotlight payload. Currently
    /// only <c>free-pro</c> uses a value — the FREE/PRO category to preselect.
    /// </summary>
    private void ApplySectionExtra(string section, string extra)
    {
        // Empty or whitespace extras are ignored for every section.
        if (string.IsNullOrWhiteSpace(extra)) return;
        if (!string.Equals(section, "free-pro", StringComparison.OrdinalIgnoreCase)) return;

        if (DataContext is SettingsViewModel vm)
            vm.PreselectFreeProCategory(extra);
    }

    /// <summary>
    /// Resolves a <see cref="SukiUI.Controls.GlassCard"/> from a content host: the
    /// host itself or its first GlassCard descendant; null if there is none.
    /// </summary>
    private static Control? FindFirstGlassCard(Control? root)
    {
        if (root is null) return null;
        // A host that is itself a GlassCard is returned before its descendants are searched.
        if (root is SukiUI.Controls.GlassCard direct) return direct;
        foreach (var child in root.GetVisualDescendants())
            if (child is SukiUI.Controls.GlassCard card) return card;
        return null;
    }

    /// <summary>
    /// Resolves the Picker/Models/Providers VMs from the global ServiceLocator and
    /// wires them to:
    /// - <c>LanguagePickerHost</c> / <c>ConnectionPickerHost</c> / <c>TimeZonePickerHost</c> content
    /// - <c>ModelsSummaryCard</c> / <c>ProvidersSummaryCard</c> DataContext
    /// </summary>
    private void WireSharedManagementCards()
    {
        // Language / Timezone / Connection pickers each get their own card.
        if (this.FindControl<ContentControl>("LanguagePickerHost") is { } langHost)
        {
            var langVm = ServiceLocator.Resolve<LanguagePickerViewModel>();
            if (langVm is not null)
                langHost.Content = new Settings.LanguageCard { DataContext = langVm };
        }

        if (this.FindControl<ContentControl>("ConnectionPickerHost") is { } connHost)
        {
            var connVm = ServiceLocator.Resolve<ConnectionPickerViewModel>();
            if (connVm is not null)
                connHost.Content = new Settings.ConnectionPickerCard { DataContext = connVm };
        }

        if (this.FindControl<ContentControl>("TimeZonePickerHost") is { } tzHost)
        {
            var tzVm = ServiceLocator.Resolve<TimeZonePickerViewModel>();
            if (tzVm is not null)
                tzHost.Content = new Settings.TimeZoneCard { DataContext = tzVm };
        }

        // The management cards themselves are NOT inline here; the Configure
        // buttons open them in the settings section presenter on demand.
        _modelsVm = ServiceLocator.Resolve<ModelsManagementViewModel>();
        if (this.FindControl<Control>("ModelsSummaryCard") is { } modelsHost)
            modelsHost.DataContext = _modelsVm;

        _providersVm = ServiceLocator.Resolve<ProvidersManagementViewModel>();
        if (this.FindControl<Control>("ProvidersSummaryCard") is { } provHost)
        {
            provHost.DataContext = _providersVm;
            // The refresh is started without awaiting, so the constructor returns before it
            // completes; it runs only when the summary card exists.
            _providersVm?.RefreshAsync();
        }
    }

    private ShellViewModel? _shellListener;
    private ModelsManagementViewModel? _modelsVm;
    private ProvidersManagementViewModel? _providersVm;

    /// <summary>
    /// Opens the ModelsManagementCard inside the shared SettingsSectionPresenter.
    /// </summary>
    private async void OnManageModelsClick(object? sender, RoutedEventArgs e)
    {
        // With no resolved VM the button does nothing.
        if (_modelsVm is null) return;
        var card = new Settings.ModelsManagementCard { DataContext = _modelsVm };
        await SettingsSectionPresenter.ShowAsync(this, card,
            GalteVex.V2.Localization.Tr.Get("Settings.Models.Heading"));
    }

    private async void OnConfigureProvidersClick(object? sender, RoutedEventArgs e)
    {
        if (_providersVm is null) return;
        var card = new Settings.ProvidersManagementCard { DataContext = _providersVm };
        await SettingsSectionPresenter.ShowAsync(this, card,
            GalteVex.V2.Localization.Tr.Get("Settings.Providers.Heading"));
    }

    /// <summary>
    /// Constructor that seeds the DataContext explicitly.
    /// </summary>
    public SettingsView(SettingsViewModel vm) : this()
    {
        // this() has already subscribed OnDataContextChanged, so this assignment wires the VM's
        // prompt hooks.
        DataContext = vm;
    }

    /// <summary>
    /// Hides or shows the shared Models and Providers summary cards.
    /// </summary>
    public void SetSharedModelsAndProvidersVisible(bool visible)
    {
        // Missing summary controls are skipped, so this is safe to call before or without them.
        if (this.FindControl<Control>("ModelsSummaryCard") is { } modelsHost)
            modelsHost.IsVisible = visible;
        if (this.FindControl<Control>("ProvidersSummaryCard") is { } provHost)
            provHost.IsVisible = visible;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Wire the SettingsViewModel's prompt hooks once the DataContext lands. The
        // hooks are how the VM asks the View for user input (we keep the VM free of
        // Avalonia.UI references). The OpenUrl hook routes links through this view's
        // TopLevel.
        if (DataContext is SettingsViewModel vm)
        {
            // The hooks are reassigned on every DataContext change to a SettingsViewModel; other
            // DataContext types leave them as they were.
            vm.PromptForKeyAsync = () => EnterLicenseKeyDialog.ShowAsync(this);
            vm.OpenUrlAsync = url => Helpers.DesktopUrlOpener.OpenAsync(url, TopLevel.GetTopLevel(this));
            vm.PromptForReclaimAsync = () =>
            {
                var svc = ServiceLocator.Resolve<GalteVex.V2.Registration.IRegistrationService>();
                // Without a registration service the reclaim prompt reports false and shows no
                // dialog.
                return svc is null
                    ? Task.FromResult(false)
                    : ReclaimDialog.ShowAsync(this, svc);
            };
        }
    }

    private async void OnDeleteRegistrationClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SettingsViewModel vm) return;

        var question = $"Delete your registration data? Your subscription history on the server is purged " +
                       $"and we can no longer send you product announcements. This action cannot be undone.";
        var confirmed = await ConfirmDialog.ShowAsync(this, question, "Delete");
        // The command runs only after the user confirms; cancelling leaves the registration
        // untouched.
        if (confirmed) await vm.DeleteRegistrationCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Adds each given card to the feature sections host.
    /// </summary>
    public void SetFeatureSections(IEnumerable<Control> cards)
    {
        if (this.FindControl<ItemsControl>("FeatureSectionsHost") is not { } host) return;
        // Cards are appended; existing items stay, so a second call adds to the list again.
        foreach (var card in cards) host.Items.Add(card);
    }

    private async void OnCopyInstallIdClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SettingsViewModel vm) return;
        await Helpers.InstallIdClipboard.CopyAsync(this, vm.InstallIdDisplay);
    }

    private async void OnCopyMachineIdClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SettingsViewModel vm) return;
        await Helpers.InstallIdClipboard.CopyMachineIdAsync(this, vm.MachineIdDisplay);
    }

    private async void OnRemoveLicenseKeyClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SettingsViewModel vm) return;

        const string? confirmQuestion =
            "Remove your license key? Your tier will revert to Free until you enter a new key or purchase a subscription.";
        var confirmed = await ConfirmDialog.ShowAsync(this, confirmQuestion, "Remove");
        // The key is removed only after confirmation.
        if (confirmed) await vm.RemoveLicenseKeyCommand.ExecuteAsync(null);
    }
}
