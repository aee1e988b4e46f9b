/*
 * Shows a modal upsell window for a locked model, language or feature, and reports whether the
 * user unlocked access while it was open. Each public entry point only builds the lede text and
 * passes it to one private ShowAsync. That method resolves the subscription flow, fills the plans
 * list and the empty-plans notice, copies the owner's theme and icon, then awaits the modal. The
 * Get-plan and Enter-key handlers set a shared purchased flag before closing, and ShowAsync
 * returns that flag after the modal ends.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Core.Notifications;
using GalteVex.V2.UI.Controls;
using GalteVex.V2.UI.Dialogs;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.UI.Desktop.Dialogs;

public partial class UpgradeDialog : Window
{
    /// <summary>
    /// Starts false and is set only after a successful purchase or an accepted key; any other way
    /// of closing leaves it false, and that becomes the dialog's result.
    /// </summary>
    private bool _purchased;
    /// <summary>
    /// Null when the locator resolves no flow; then no plans are listed and both the Get and
    /// Enter-key handlers return without acting.
    /// </summary>
    private ISubscriptionFlow? _subscription;

    public UpgradeDialog() => InitializeComponent();

    /// <summary>Public "Get Pro" / key-entry upsell.</summary>
    public static Task<bool> ShowAsync(Window owner, ModelDescriptor lockedModel)
        => ShowAsync(owner, $"'{lockedModel.DisplayName}' is available on every paid plan.");

    /// <summary>Translate-gate-hit shortcut — feeds the same dialog
    /// with the translation-specific lede so customers see "Translate
    /// into Hindi is locked" rather than the model-picker copy.</summary>
    public static Task<bool> ShowForLanguageAsync(Window owner, string languageDisplayName)
        => ShowAsync(owner, $"'{languageDisplayName}' translation is available on every paid plan.");

    /// <summary>Generic-feature shortcut — the caller supplies a complete
    /// description (an app's tab/command gate hit, the inspector parent, a
    /// label-generation entitlement).</summary>
    public static Task<bool> ShowForFeatureAsync(Window owner, string featureDescription)
        => ShowAsync(owner, featureDescription);

    /// <summary>
    /// Assigns the flow before the window is shown so the click handlers can use it; the task
    /// completes only once the modal has closed.
    /// </summary>
    private static async Task<bool> ShowAsync(Window owner, string lockedDescription)
    {
        var log = ServiceLocator.Resolve<ILoggerFactory>()?.CreateLogger("GalteVex.Licensing.UpgradeDialog");
        var dlg = new UpgradeDialog();
        dlg._subscription = ServiceLocator.Resolve<ISubscriptionFlow>();
        if (dlg.FindControl<TextBlock>("LockedModelText") is { } t) t.Text = lockedDescription;

        // A missing flow falls back to an empty plan list. For example, a null flow gives Count 0,
        // so NoPlansText becomes visible.
        var plans = dlg._subscription?.AvailablePlans ?? Array.Empty<UpgradePlan>();
        if (dlg.FindControl<ItemsControl>("PlansList") is { } plansList)
            plansList.ItemsSource = plans;
        if (dlg.FindControl<TextBlock>("NoPlansText") is { } noPlans)
            noPlans.IsVisible = plans.Count == 0;
        log?.LogInformation("UpgradeDialog shown: subscriptionFlow={Flow} plans={Count}.",
            dlg._subscription?.GetType().Name ?? "null", plans.Count);

        // Uses the app's current theme variant so the modal matches the running application rather
        // than its own default.
        if (Avalonia.Application.Current?.ActualThemeVariant is { } v)
            dlg.RequestedThemeVariant = v;
        if (owner.Icon is { } ownerIcon)
            dlg.Icon = ownerIcon;

        await dlg.ShowDialog(owner);
        return dlg._purchased;
    }

    /// <summary>
    /// This is an async void event handler; the window stays open while the purchase is awaited.
    /// </summary>
    private async void GetPlanClicked(object? sender, RoutedEventArgs e)
    {
        var log = ServiceLocator.Resolve<ILoggerFactory>()?.CreateLogger("GalteVex.Licensing.UpgradeDialog");
        // The clicked control's Tag must hold an UpgradePlan, and a flow must exist; otherwise the
        // click is logged and ignored.
        if (sender is not Control { Tag: UpgradePlan plan } || _subscription is null)
        {
            log?.LogWarning("UpgradeDialog Get ignored: sender/tag/subscription missing (subscription={HasSub}).",
                _subscription is not null);
            return;
        }
        log?.LogInformation("UpgradeDialog Get clicked: storeId={StoreId} plan='{Plan}'.",
            plan.StoreId, plan.DisplayName);
        bool ok = await _subscription.PurchaseAsync(plan.StoreId);
        log?.LogInformation("UpgradeDialog purchase result: ok={Ok} status={Status}.",
            ok, _subscription.LastPurchaseStatus);
        // Success closes the window with the flag set. Failure keeps the window open so the user
        // can retry or pick another plan.
        if (ok)
        {
            _purchased = true;
            Close();
        }
        else
        {
            // LastPurchaseStatus names the reason (NetworkError / NotPurchased /
            // ServerError ...) so the user sees why nothing was bought.
            ServiceLocator.Resolve<INotificationService>()?.Notify(
                "Purchase didn't complete",
                UpgradePurchaseFailureMessage(_subscription.LastPurchaseStatus),
                NotificationSeverity.Error);
        }
    }

    /// <summary>
    /// Maps a purchase status string to user text. Null or empty gets the generic message, and an
    /// unlisted status such as "Timeout" is echoed in parentheses inside that generic message.
    /// </summary>
    private static string UpgradePurchaseFailureMessage(string? status) => status switch
    {
        // Explains the classic "no Get popup appears" case: the add-on is not in this
        // build's add-on catalog.
        "NotInCatalog" => "This subscription isn't visible to the Store for the "
                        + "installed app version. The add-on may not be associated with this "
                        + "listing in Partner Center, or this build isn't certified against "
                        + "the add-on catalog yet.",
        "NotPurchased" => "The Store didn't complete the purchase. If you cancelled, no "
                        + "charge was made. If no Get popup appeared at all, the add-on may "
                        + "not be published yet for this app version.",
        "InvalidHwnd"  => "Couldn't parent the Store dialog to the app window. Please try again.",
        "NetworkError" => "Couldn't reach the Microsoft Store (network error). "
                        + "Check your connection and retry.",
        "ServerError"  => "Microsoft Store returned a server error. Try again in a minute.",
        null or ""     => "The Store didn't accept the purchase. You can retry, or pick a "
                        + "different plan.",
        _              => $"The Store didn't accept the purchase ({status}). You can retry, "
                        + "or pick a different plan.",
    };

    /// <summary>
    /// Opens a nested key prompt owned by this window, then validates the entered key through the
    /// subscription flow.
    /// </summary>
    private async void EnterKeyClicked(object? sender, RoutedEventArgs e)
    {
        if (_subscription is null) return;
        var key = await EnterLicenseKeyDialog.ShowAsync(this);
        // A cancelled or blank prompt returns here without calling the flow.
        if (string.IsNullOrWhiteSpace(key)) return;

        var outcome = await _subscription.EnterCustomKeyAsync(key);
        if (outcome.Success)
        {
            _purchased = true;
            Close();
        }
        else
        {
            // A rejected key shows the flow's error, or a default text when none is given, and
            // leaves the upsell open.
            await ConfirmDialog.ShowAsync(this, outcome.Error ?? "License key is not valid.", "OK");
        }
    }

    private void CloseClicked(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Sends the user to a settings section instead of buying. The dialog still closes without a
    /// purchase, so the caller gets false.
    /// </summary>
    private void FreeProClicked(object? sender, RoutedEventArgs e)
    {
        var shell = ServiceLocator.Resolve<ViewModels.ShellViewModel>();
        // Without a shell there is nowhere to navigate, so the dialog just closes.
        if (shell is null) { Close(); return; }
        // Registered users are sent to the Free Pro section (lottery card);
        // everyone else to the registration section.
        var registration = ServiceLocator.Resolve<GalteVex.V2.Registration.IRegistrationService>();
        // A null registration service, or any state other than Ready, counts as not registered.
        bool registered  = registration?.State == GalteVex.V2.Registration.BootstrapState.Ready;
        shell.NavigateTo("settings");
        // Navigation runs first so the highlight applies to the settings page. Registered users
        // get the free-pro section with its lottery card; others get the registration section with
        // no sub-item.
        shell.RaiseHighlightSettingsSection(
            registered ? "free-pro" : "registration",
            registered ? "lottery"  : null);
        Close();
    }
}
