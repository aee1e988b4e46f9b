using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteVex.V2.Core.Providers;
using GalteVex.V2.Engine.Backends.Cloud;

namespace GalteVex.V2.UI.ViewModels;

/// <summary>
/// The Settings providers surface: the cloud providers this build knows and whether a key is
/// stored for each. Configure hands the provider id to the view, which opens the key dialog.
/// </summary>
public partial class ProvidersManagementViewModel : ObservableObject
{
    private readonly IProviderCredentialStore? _credentials;

    [ObservableProperty] private string? _statusMessage;

    public ProvidersManagementViewModel(IProviderCredentialStore? credentials = null) => _credentials = credentials;

    public ObservableCollection<ProviderRow> Providers { get; } = new();

    /// <summary>Raised with the provider's runtime id when its Configure button is pressed.</summary>
    public event EventHandler<string>? ConfigureRequested;

    [RelayCommand]
    private void Configure(string? runtimeId)
    {
        if (!string.IsNullOrEmpty(runtimeId)) ConfigureRequested?.Invoke(this, runtimeId);
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        try
        {
            var configured = _credentials is null ? [] : await _credentials.ListConfiguredAsync();
            Providers.Clear();
            foreach (var p in CloudProviderCatalog.All)
                Providers.Add(new ProviderRow(p.RuntimeId, p.DisplayName,
                    configured.Contains(p.RuntimeId, StringComparer.OrdinalIgnoreCase) ? "Key stored" : "Not configured"));
            StatusMessage = _credentials is null ? "Provider keys cannot be stored in this build." : null;
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }
}
