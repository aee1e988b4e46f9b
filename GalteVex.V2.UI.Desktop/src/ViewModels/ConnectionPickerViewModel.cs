using System.Collections.ObjectModel;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Core.Server;
using GalteVex.V2.Engine.Discovery;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.UI.ViewModels;

/// <summary>
/// The Settings connections card: saved AI servers and those found on the network, connect,
/// disconnect, remove, and add one by address. Connecting reads the server's policy first; a server
/// not trusted before is confirmed by the user (<see cref="TrustRequested"/>), and a server on another
/// machine needs a paid tier (<see cref="UpgradeRequested"/>).
/// </summary>
public partial class ConnectionPickerViewModel : ObservableObject
{
    private readonly ConnectionRegistry _connections;
    private readonly ILicenseService? _license;
    private readonly IHttpClientFactory? _http;
    private readonly ILogger<ConnectionPickerViewModel>? _logger;
    private MdnsBrowser? _browser;

    [ObservableProperty] private bool _isDiscovering;
    [ObservableProperty] private string? _status;
    [ObservableProperty] private string? _newHost;
    /// <summary>
    /// Used when the typed address gives no port of its own.
    /// </summary>
    [ObservableProperty] private decimal? _newPort = 5000;
    [ObservableProperty] private string? _manualName;
    [ObservableProperty] private string? _manualApiKey;

    public ConnectionPickerViewModel(
        ConnectionRegistry connections,
        ILicenseService? license = null,
        IHttpClientFactory? http = null,
        ILogger<ConnectionPickerViewModel>? logger = null)
    {
        _connections = connections;
        _license = license;
        _http = http;
        _logger = logger;
        // Both events may be raised off the UI thread, so the refresh is posted there.
        _connections.Changed += (_, _) => PostRefresh();
        if (_license is not null) _license.Changed += (_, _) => PostRefresh();
        // The first load is started and not awaited.
        _ = RefreshAsync();
    }

    /// <summary>Raised when an untrusted server answered; the view confirms and calls <see cref="ConfirmTrustAndConnectAsync"/>.</summary>
    public event Action<ConnectionRow, ServerPolicy?>? TrustRequested;

    /// <summary>Raised when a Free-tier user tries to connect to a server on another machine.</summary>
    public event Action? UpgradeRequested;

    public ObservableCollection<ConnectionRow> Rows { get; } = new();

    private bool IsPaidTier => (_license?.Tier ?? LicenseTier.Free).IsPaid();

    [RelayCommand]
    private async Task DiscoverAsync()
    {
        // The browser is created and started once. Later calls only refresh.
        if (_browser is null)
        {
            _browser = new MdnsBrowser();
            _browser.ServersChanged += (_, _) => PostRefresh();
            _browser.Start();
        }
        IsDiscovering = true;
        await RefreshAsync();
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        _browser?.Refresh();
        var saved = await _connections.ListAsync();
        var activeId = (await _connections.GetActiveAsync())?.Id;
        var paid = IsPaidTier;
        var rows = saved.Select(e => new ConnectionRow(e, isSaved: true, isActive: e.Id == activeId, paid)).ToList();
        foreach (var s in _browser?.GetSnapshot() ?? [])
        {
            // A found server that is already saved, same host ignoring case and same port, is
            // skipped so it appears once, as its saved row.
            if (saved.Any(e => string.Equals(e.Host, s.Host, StringComparison.OrdinalIgnoreCase) && e.Port == s.Port)) continue;
            var entry = new ConnectionEntry { Name = s.Name, Host = s.Host, Port = s.Port, Source = "mdns" };
            rows.Add(new ConnectionRow(entry, isSaved: false, isActive: false, paid, s.GovernanceMode));
        }
        void Apply()
        {
            Rows.Clear();
            foreach (var r in rows) Rows.Add(r);
            // Status is written only after discovery was started.
            if (IsDiscovering) Status = rows.Count == 0 ? "No AI servers found yet." : $"{rows.Count} server(s).";
        }
        // RefreshAsync can resume off the UI thread after its awaits, and Rows is bound, so it is
        // filled on the UI thread.
        if (Dispatcher.UIThread.CheckAccess()) Apply();
        else await Dispatcher.UIThread.InvokeAsync(Apply);
    }

    [RelayCommand]
    private async Task ActivateRowAsync(ConnectionRow? row)
    {
        if (row is null) return;
        // Checked before any request, so a Free tier never contacts such a server.
        if (row.IsPro && !IsPaidTier)
        {
            UpgradeRequested?.Invoke();
            return;
        }
        var policy = await FetchPolicyAsync(row.Entry);
        // A timeout, an error status or unreadable JSON all arrive here as null. An empty saved
        // pin always leads to the trust request below.
        if (policy is null)
        {
            Status = $"{row.DisplayName} at {row.BaseUrl} does not answer.";
            return;
        }
        // A server whose fingerprint was trusted before connects without asking again.
        if (!string.IsNullOrEmpty(row.Entry.FingerprintPin)
            && string.Equals(row.Entry.FingerprintPin, policy.Fingerprint, StringComparison.OrdinalIgnoreCase))
            await ConfirmTrustAndConnectAsync(row, policy, null);
        else
            TrustRequested?.Invoke(row, policy);
    }

    /// <summary>
    /// Pins the server's fingerprint, saves the connection (with the API key given in the trust
    /// dialog, if any) and makes it the active one.
    /// </summary>
    public async Task ConfirmTrustAndConnectAsync(ConnectionRow row, ServerPolicy policy, string? apiKey)
    {
        // Checked again because the view calls this directly after the trust dialog.
        if (row.IsPro && !IsPaidTier)
        {
            UpgradeRequested?.Invoke();
            return;
        }
        var e = row.Entry;
        // A new id is made only for an unsaved entry. A blank name takes the server's own name,
        // and a blank apiKey keeps the entry's key. The pin becomes this policy's fingerprint,
        // replacing any older one.
        var entry = new ConnectionEntry
        {
            Id = string.IsNullOrEmpty(e.Id) ? Guid.NewGuid().ToString("N") : e.Id,
            Name = !string.IsNullOrWhiteSpace(e.Name) ? e.Name : policy.ServerName,
            Scheme = e.Scheme, Host = e.Host, Port = e.Port, Source = e.Source,
            ApiKey = !string.IsNullOrWhiteSpace(apiKey) ? apiKey.Trim() : e.ApiKey,
            FingerprintPin = policy.Fingerprint,
            LastConnectedUtc = e.LastConnectedUtc,
        };
        // Saved before being made active, so the active id always refers to a stored entry.
        await _connections.UpsertAsync(entry);
        await _connections.SetActiveAsync(entry.Id);
        Status = $"Connected to {entry.Name}.";
        await RefreshAsync();
    }

    [RelayCommand]
    private async Task DisconnectRowAsync(ConnectionRow? row)
    {
        // Only the active row can be disconnected.
        if (row is not { IsActive: true }) return;
        await _connections.ClearActiveAsync();
        Status = $"Disconnected from {row.DisplayName}.";
    }

    [RelayCommand]
    private async Task RemoveRowAsync(ConnectionRow? row)
    {
        if (row is not { CanRemove: true }) return;
        await _connections.RemoveAsync(row.Entry.Id);
    }

    /// <summary>Connects to a server typed in by address ("host", "host:port" or a URL), through the same checks.</summary>
    [RelayCommand]
    private async Task AddManualAsync()
    {
        var text = NewHost?.Trim();
        if (string.IsNullOrEmpty(text)) return;
        if (!Uri.TryCreate(text.Contains("://") ? text : $"http://{text}", UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
        {
            Status = $"'{text}' is not a server address.";
            return;
        }
        var explicitPort = text.Contains("://") ? !uri.IsDefaultPort : text.Contains(':');
        var entry = new ConnectionEntry
        {
            Name = ManualName?.Trim() ?? string.Empty,
            Scheme = uri.Scheme,
            Host = uri.Host,
            Port = explicitPort ? uri.Port : (int)(NewPort ?? 5000),
            ApiKey = string.IsNullOrWhiteSpace(ManualApiKey) ? null : ManualApiKey.Trim(),
            Source = "manual",
        };
        // Goes through the same tier, policy and trust checks. Nothing is saved until trust is
        // confirmed.
        await ActivateRowAsync(new ConnectionRow(entry, isSaved: false, isActive: false, IsPaidTier));
    }

    private async Task<ServerPolicy?> FetchPolicyAsync(ConnectionEntry entry)
    {
        // Uses the named client from the factory when there is one, else a new HttpClient. Either
        // way a 10-second timeout is applied and the client is disposed after the call.
        using var http = _http?.CreateClient("galtevex.connection-picker") ?? new HttpClient();
        http.Timeout = TimeSpan.FromSeconds(10);
        // The bearer header is sent only when the entry has a key.
        using var request = new HttpRequestMessage(HttpMethod.Get, entry.BaseUrl + "/api/policy");
        if (!string.IsNullOrEmpty(entry.ApiKey)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", entry.ApiKey);
        try
        {
            using var response = await http.SendAsync(request);
            // A non-success status gives null. Only the exceptions listed below are turned into
            // null; any other exception propagates.
            return response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<ServerPolicy>() : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            _logger?.LogDebug(ex, "No policy from {Url}", entry.BaseUrl);
            return null;
        }
    }

    private void PostRefresh() => Dispatcher.UIThread.Post(() => _ = RefreshAsync());
}
