/*
 * Code-behind for a settings card that turns view-model requests into dialogs. It follows
 * whichever ConnectionPickerViewModel is its DataContext, shows an upgrade dialog when asked, and
 * for trust requests shows a trust dialog before passing the result back to the view model to
 * connect.
 */
using System;
using Avalonia.Controls;
using GalteVex.V2.Core.Server;
using GalteVex.V2.Localization;
using GalteVex.V2.UI.Desktop.Dialogs;
using GalteVex.V2.UI.ViewModels;

namespace GalteVex.V2.UI.Desktop.Views.Settings;

public partial class ConnectionPickerCard : UserControl
{
    /// <summary>
    /// The view model whose events are currently subscribed, kept so the handlers can be detached
    /// later.
    /// </summary>
    private ConnectionPickerViewModel? _vm;

    public ConnectionPickerCard()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Detach from the previous view model first, so its events stop reaching this card after
        // the DataContext is swapped.
        if (_vm != null)
        {
            _vm.TrustRequested -= OnTrustRequested;
            _vm.UpgradeRequested -= OnUpgradeRequested;
        }
        _vm = DataContext as ConnectionPickerViewModel;
        if (_vm != null)
        {
            _vm.TrustRequested += OnTrustRequested;
            _vm.UpgradeRequested += OnUpgradeRequested;
        }
    }

    private async void OnUpgradeRequested()
    {
        // Dialogs need an owning Window, so nothing is shown when the card is not hosted in one.
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        await UpgradeDialog.ShowForFeatureAsync(owner, Tr.Get("Settings.Connections.Upgrade.Locked"));
    }

    private async void OnTrustRequested(ConnectionRow row, ServerPolicy? policy)
    {
        if (_vm is null) return;
        // Without a policy, no trust dialog is shown.
        if (policy is null) return;

        // Loopback hosts are not asked for an API key in the trust dialog. This is a substring
        // match on the whole URL.
        bool isLocal = row.BaseUrl.Contains("127.0.0.1")
            || row.BaseUrl.Contains("localhost", StringComparison.OrdinalIgnoreCase)
            || row.BaseUrl.Contains("[::1]");

        var (accepted, apiKey) = await ServerTrustDialog.ShowAsync(this, row.BaseUrl, policy, requiresApiKey: !isLocal);
        // If the user declines, ConfirmTrustAndConnectAsync is not called.
        if (!accepted) return;

        await _vm.ConfirmTrustAndConnectAsync(row, policy, apiKey);
    }
}
