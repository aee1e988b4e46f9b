/*
 * Shows an Avalonia settings card for providers. On attach it registers its refresh button and
 * provider grid in a shared element registry under keys built from the screen id. It subscribes to
 * the view model's ConfigureRequested event while attached and moves that subscription when the
 * data context changes. A configure request opens a credential dialog for the matching catalog
 * provider and then refreshes the view model.
 */
using System;
using GalteVex.V2.AppUse.Desktop;
using GalteVex.V2.Core.Providers;
using GalteVex.V2.Engine.Backends.Cloud;
using GalteVex.V2.UI.Controls;
using GalteVex.V2.UI.Desktop.Dialogs;
using GalteVex.V2.UI.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;


namespace GalteVex.V2.UI.Desktop.Views.Settings;

public partial class ProvidersManagementCard : UserControl
{
  /// <summary>
  /// Defaults to "settings", which gives keys such as "settings.providers-refresh".
  /// </summary>
  public static readonly StyledProperty<string> AppUseScreenIdProperty =
        AvaloniaProperty.Register<ProvidersManagementCard, string>(nameof(AppUseScreenId), "settings");

   
    /// <summary>
    /// The suffixes that follow the screen id and a dot in the registry keys built on attach.
    /// </summary>
    public static readonly string[] AppUseSuffixes = { "providers-refresh", "providers-grid" };

    
    public string AppUseScreenId
    {
        get => GetValue(AppUseScreenIdProperty);
        set => SetValue(AppUseScreenIdProperty, value);
    }

    public ProvidersManagementCard()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        AttachedToVisualTree += OnViewAttachedRegisterAppUseKeys;
        AttachedToVisualTree += (_, _) => UpdateSubscription(true);
        DetachedFromVisualTree += (_, _) => UpdateSubscription(false);
    }

    private ProvidersManagementViewModel? _subscribedViewModel;

    /// <summary>
    /// Always unsubscribes the previous view model first, so repeated attaches or data context
    /// swaps never leave duplicate handlers.
    /// </summary>
    private void UpdateSubscription(bool attached)
    {
        if (_subscribedViewModel is not null)
            _subscribedViewModel.ConfigureRequested -= OnConfigureRequested;
        _subscribedViewModel = null;
        if (attached && DataContext is ProvidersManagementViewModel vm)
        {
            _subscribedViewModel = vm;
            vm.ConfigureRequested += OnConfigureRequested;
        }
    }

    private void OnViewAttachedRegisterAppUseKeys(object? sender, VisualTreeAttachmentEventArgs e)
    {
        var registry = ElementRegistry.Shared;
        var prefix = AppUseScreenId;
        
        registry.Register(prefix + ".providers-refresh", RefreshProvidersButton);
        registry.Register(prefix + ".providers-grid", ProvidersGrid);
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // If the control is detached, this only drops the old subscription.
        UpdateSubscription(this.IsAttachedToVisualTree());
    }

    private async void OnConfigureRequested(object? sender, string runtimeId)
    {
        // The view model is captured before any await, so the refresh reaches the same instance
        // even if the subscription changes while the dialog is open.
        var vm = _subscribedViewModel;
        if (vm is null) return;
        // Resolve the runtimeId back to the catalog definition and
        // do nothing when it doesn't match anything.
        var definition = CloudProviderCatalog.Find(runtimeId);
        if (definition is null) return;
        var store = ServiceLocator.Resolve<IProviderCredentialStore>();
        if (store is null) return;

        await ProviderConfigDialog.ShowAsync(this, store, definition);
        // Runs only after the dialog task completes.
        await vm.RefreshAsync();
    }
}
