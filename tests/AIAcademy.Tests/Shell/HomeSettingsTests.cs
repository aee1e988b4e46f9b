using System.Globalization;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AIAcademy.App;
using AIAcademy.Tests.AppServices;
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Core.Providers;
using GalteVex.V2.Core.Settings;
using GalteVex.V2.Core.Telemetry;
using GalteVex.V2.Engine.Discovery;
using GalteVex.V2.Home.ViewModels;
using GalteVex.V2.Localization;
using GalteVex.V2.Theming;
using GalteVex.V2.UI.Desktop.Library;
using GalteVex.V2.UI.Desktop.Shell;
using GalteVex.V2.UI.Desktop.ViewModels;
using GalteVex.V2.UI.Desktop.Views;
using GalteVex.V2.UI.Desktop.Views.Settings;
using GalteVex.V2.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using StandIn.Servers;
using SukiUI.Toasts;

namespace AIAcademy.Tests.Shell;

/// <summary>
/// Home and Settings through the services as the app composes them behind the Labs gate, with the outside
/// servers stood in.
/// </summary>
public sealed class HomeSettingsTests : IAsyncLifetime
{
    private const string Catalog = """
        {"groups":[{"title":"Writing","subtitle":"Apps for text","items":[
           {"id":"ai-notepad","title":"AI Notepad","subtitle":"Write with help","glyph":"NoteEditOutline","badge":"New","featured":true,
            "linkUrls":{"default":"https://example.org/notepad"}},
           {"id":"ai-sketch","title":"AI Sketch","badge":"ComingSoon"}]}],
         "promotions":[{"id":"spring","title":"Spring courses","message":"New lessons"},
                       {"id":"beta","title":"Beta","visibility":"Private"}]}
        """;

    private Microsoft.AspNetCore.Builder.WebApplication _server = null!;
    private Uri _standIns = null!;
    private string _root = null!;

    public async ValueTask InitializeAsync()
    {
        (_server, _standIns) = await StandInServers.StartAsync();
        _root = AppComposition.TempRoot();
    }

    public async ValueTask DisposeAsync() => await _server.DisposeAsync();

    /// <summary>The app's composition on the stand-ins, through App's steps after the gate.</summary>
    private async Task<ServiceProvider> BehindTheGateAsync()
    {
        var sp = AppComposition.Compose(AppComposition.Configuration(_standIns), _root);
        await AppComposition.AfterGateAsync(sp);
        return sp;
    }

    private async Task PublishCatalogAsync() => (await new HttpClient().PutAsync(
        new Uri(_standIns, $"telemetry/v1/catalog/{AIAcademyComposition.AppId}"), new StringContent(Catalog))).EnsureSuccessStatusCode();

    private static IEnumerable<string> Toasts(ServiceProvider sp)
        => ((SukiToastManager)sp.GetRequiredService<ShellViewModel>().ToastManager).Toasts.Select(t => t.Title);

    [AvaloniaFact]
    public async Task Home_loads_its_tiles_from_the_catalog_and_copies_the_install_id()
    {
        await PublishCatalogAsync();
        using var sp = await BehindTheGateAsync();
        var home = sp.GetRequiredService<HomeViewModel>();
        await home.LoadAsync();

        var section = Assert.Single(home.Sections);
        Assert.Equal(("Writing", 2), (section.Title, section.Tiles.Count));
        var featured = Assert.Single(home.FeaturedTiles);
        Assert.Equal(("AI Notepad", "https://example.org/notepad", true), (featured.Title, featured.LinkUrl, featured.HasNewBadge));
        Assert.True(section.Tiles[1].HasComingSoonBadge);
        Assert.Equal(["spring"], home.Promotions.Select(p => p.Id));

        var view = sp.GetRequiredService<HomeView>();
        var window = new Window { Content = view, Width = 1000, Height = 800 };
        window.Show();
        AppComposition.Click(view.FindControl<Button>("CopyInstallIdButton")!);
        var installId = sp.GetRequiredService<IInstallIdProvider>().CombinedId;
        Assert.True(await AppComposition.EventuallyAsync(async () => await window.Clipboard!.TryGetTextAsync() == installId));
        Assert.Contains("Copied", Toasts(sp));
    }

    [AvaloniaFact]
    public async Task Settings_applies_a_theme_and_a_language()
    {
        using var sp = await BehindTheGateAsync();
        var settings = sp.GetRequiredService<SettingsViewModel>();
        var language = sp.GetRequiredService<LanguagePickerViewModel>();
        var (culture, uiCulture) = (CultureInfo.DefaultThreadCurrentCulture, CultureInfo.DefaultThreadCurrentUICulture);
        try
        {
            settings.BaseTheme = BaseTheme.Dark;
            language.SelectedLanguage = language.Languages.Single(l => l.CultureName == "fr");
            var theme = sp.GetRequiredService<IThemeService>();
            Assert.True(await AppComposition.EventuallyAsync(() => Task.FromResult(theme.Current.BaseTheme == BaseTheme.Dark
                && sp.GetRequiredService<IAppSettingsStore>().Get<string>("ui.culture") == "fr")));
            Assert.Equal("fr", sp.GetRequiredService<ILocalizationService>().CurrentCulture.Name);
            Assert.True(language.IsMachineTranslated);
        }
        finally
        {
            (CultureInfo.DefaultThreadCurrentCulture, CultureInfo.DefaultThreadCurrentUICulture) = (culture, uiCulture);
        }
    }

    [AvaloniaFact]
    public async Task Settings_refuses_a_licence_key_at_the_licence_server_and_the_tier_stays_Free()
    {
        using var sp = await BehindTheGateAsync();
        var settings = sp.GetRequiredService<SettingsViewModel>();
        settings.PromptForKeyAsync = () => Task.FromResult("AIA-1234-5678");

        await settings.EnterLicenseKeyCommand.ExecuteAsync(null);

        Assert.Equal(LicenseTier.Free, sp.GetRequiredService<ILicenseService>().Tier);
        Assert.False(settings.IsProUser || settings.HasCustomKey);
        var toast = ((SukiToastManager)sp.GetRequiredService<ShellViewModel>().ToastManager).Toasts.Single();
        Assert.Equal("Invalid license key", toast.Title);
        Assert.Contains("not recognised", toast.Content?.ToString());
    }

    [AvaloniaFact]
    public async Task Settings_stores_a_provider_key()
    {
        using var sp = await BehindTheGateAsync();
        var shell = sp.GetRequiredService<ShellViewModel>();
        var window = new DesktopShellWindow(shell);
        window.Show();
        shell.NavigateTo("settings");
        Dispatcher.UIThread.RunJobs();
        AppComposition.Click(window.GetVisualDescendants().OfType<SettingsView>().Single().FindControl<Control>("ProvidersSummaryCard")!
            .GetVisualDescendants().OfType<Button>().Single());
        Dispatcher.UIThread.RunJobs();
        var card = window.GetVisualDescendants().OfType<ProvidersManagementCard>().Single();
        var providers = (ProvidersManagementViewModel)card.DataContext!;
        await providers.RefreshAsync();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Not configured", providers.Providers.Single(p => p.Id == "cloud-openai").StatusText);

        providers.ConfigureCommand.Execute("cloud-openai");
        Assert.True(await AppComposition.EventuallyAsync(() => SaveButtons(window).Any()));
        window.GetVisualDescendants().OfType<TextBox>().Single(t => "API key".Equals(t.Watermark)).Text = "sk-test";
        AppComposition.Click(SaveButtons(window).Single());
        Assert.True(await AppComposition.EventuallyAsync(() =>
            providers.Providers.Single(p => p.Id == "cloud-openai").StatusText == "Key stored"));

        Assert.Empty(SaveButtons(window));
        Assert.Equal("sk-test", (await sp.GetRequiredService<IProviderCredentialStore>().GetAsync("cloud-openai"))!.ApiKey);
    }

    private static IEnumerable<Button> SaveButtons(Window window) => window.GetVisualDescendants().OfType<Button>().Where(b => "Save".Equals(b.Content));

    [AvaloniaFact]
    public async Task Settings_lists_the_engine_updates()
    {
        using var sp = await BehindTheGateAsync();
        var settings = sp.GetRequiredService<SettingsViewModel>();

        Assert.True(settings.HasSelfUpdatingEngines);
        Assert.Equal(sp.GetRequiredService<GalteVex.V2.Core.Engine.IAIEngineService>().GetEngineUpdateStatuses().Select(s => s.RuntimeId),
            settings.Engines.Select(e => e.RuntimeId));
        Assert.All(settings.Engines, e => Assert.Equal("Not installed", e.InstalledVersionLabel));
    }

    [Fact]
    public void The_time_zone_card_starts_on_this_computers_zone_when_the_system_list_names_it_otherwise()
    {
        var tz = Environment.GetEnvironmentVariable("TZ");
        Environment.SetEnvironmentVariable("TZ", "Etc/UTC");
        TimeZoneInfo.ClearCachedData();
        try
        {
            using var sp = AppComposition.Compose(AppComposition.Configuration(_standIns), _root);
            Assert.Equal("UTC", sp.GetRequiredService<TimeZonePickerViewModel>().SelectedTimeZone!.Id);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", tz);
            TimeZoneInfo.ClearCachedData();
        }
    }

    [AvaloniaFact]
    public async Task Private_promos_show_only_to_previewers_and_a_dismissal_outlives_a_restart()
    {
        await PublishCatalogAsync();
        using (var sp = await BehindTheGateAsync())
        {
            var home = sp.GetRequiredService<HomeViewModel>();
            var settings = sp.GetRequiredService<SettingsViewModel>();
            settings.PreviewPromoIds = "BETA";
            Assert.True(await AppComposition.EventuallyAsync(() => Task.FromResult(home.Promotions.Count == 2)));
            Assert.Equal(["spring", "beta"], home.Promotions.Select(p => p.Id));

            await home.DismissPromoCommand.ExecuteAsync(home.Promotions[0]);
        }
        using var restarted = await BehindTheGateAsync();
        var again = restarted.GetRequiredService<HomeViewModel>();
        await again.LoadAsync();
        Assert.Equal(["beta"], again.Promotions.Select(p => p.Id));
    }

    [AvaloniaFact]
    public async Task A_server_on_another_machine_needs_a_paid_tier_and_a_trusted_one_connects_without_asking_again()
    {
        using var sp = await BehindTheGateAsync();
        var picker = sp.GetRequiredService<ConnectionPickerViewModel>();
        var registry = sp.GetRequiredService<ConnectionRegistry>();
        var upgrades = 0;
        var trusts = new List<GalteVex.V2.Core.Server.ServerPolicy?>();
        picker.UpgradeRequested += () => upgrades++;
        picker.TrustRequested += (_, policy) => trusts.Add(policy);

        picker.NewHost = "192.0.2.10:5000";
        await picker.AddManualCommand.ExecuteAsync(null);
        Assert.Equal((1, 0), (upgrades, trusts.Count));
        Assert.Empty(await registry.ListAsync());

        picker.NewHost = _standIns.GetLeftPart(UriPartial.Authority);
        await picker.AddManualCommand.ExecuteAsync(null);
        var policy = Assert.Single(trusts)!;
        Assert.Equal("Stand-in AI Server", policy.ServerName);
        Assert.Empty(await registry.ListAsync());

        await picker.ConfirmTrustAndConnectAsync(new ConnectionRow(new ConnectionEntry { Host = "127.0.0.1", Port = _standIns.Port }, false, false, false), policy, null);
        var saved = Assert.Single(await registry.ListAsync());
        Assert.Equal((policy.Fingerprint, saved.Id), (saved.FingerprintPin, (await registry.GetActiveAsync())!.Id));

        await picker.DisconnectRowCommand.ExecuteAsync(picker.Rows.Single());
        Assert.Null(await registry.GetActiveAsync());
        await picker.ActivateRowCommand.ExecuteAsync(picker.Rows.Single());
        Assert.Single(trusts);
        Assert.Equal(saved.Id, (await registry.GetActiveAsync())!.Id);
    }

    [AvaloniaFact]
    public async Task Library_pins_keep_their_order_across_a_restart_and_a_filter_can_match_nothing()
    {
        using var sp = AppComposition.Compose(AppComposition.Configuration(_standIns), _root);
        var settings = sp.GetRequiredService<IAppSettingsStore>();
        var now = DateTimeOffset.UtcNow;
        var items = new Items([new("a", "/d/a.txt", "Alpha", "txt", LastOpenedUtc: now), new("b", "/d/b.txt", "Beta", "txt", LastOpenedUtc: now.AddHours(-1)),
            new("c", "/d/c.txt", "Gamma", "txt", LastOpenedUtc: now.AddHours(-2))]);
        var library = new LibraryViewModel(items, settings);
        await library.LoadAsync();
        library.TogglePinCommand.Execute(library.RecentCards[1]);
        library.TogglePinCommand.Execute(library.RecentCards[1]);
        library.ReorderPinned(library.PinnedCards[1], 0);

        var restarted = new LibraryViewModel(items, settings);
        await restarted.LoadAsync();
        Assert.Equal(["c", "b"], restarted.PinnedCards.Select(c => c.ContentHash));
        Assert.Equal(["a"], restarted.RecentCards.Select(c => c.ContentHash));
        var window = new Window { Content = new LibraryView { DataContext = restarted } };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(["Gamma", "Beta", "Alpha"], window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).Where(t => t is "Alpha" or "Beta" or "Gamma"));
        restarted.FilterText = "delta";
        Assert.True(restarted.ShowNoMatches);
    }

    private sealed class Items(IReadOnlyList<LibraryItemData> items) : ILibraryItemProvider
    {
        public event EventHandler? Changed { add { } remove { } }
        public Task<IReadOnlyList<LibraryItemData>> ListAsync(CancellationToken ct = default) => Task.FromResult(items);
        public Task OpenAsync(string contentHash, CancellationToken ct = default) => Task.CompletedTask;
        public Task RemoveAsync(string contentHash, bool deleteData, CancellationToken ct = default) => Task.CompletedTask;
    }
}
