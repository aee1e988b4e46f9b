using System.Net.Http.Json;
using System.Text.Json;
using AIAcademy.Tests.AppServices;
using Avalonia.Controls;
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Features;
using GalteVex.V2.Registration;
using GalteVex.V2.Training;
using GalteVex.V2.UI.Desktop.Composition;
using GalteVex.V2.UI.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace AIAcademy.Tests.Training;

/// <summary>
/// The Help centre as AIAcademyApp composes it: the app services, the shell with its pages, and
/// AddTraining with the app's own options (the embedded lesson pack). The shell opens on Help.
/// </summary>
internal static class TrainingHost
{
    public const string Email = "learner@school.example";
    private static readonly HttpClient Browser = new();

    public static TrainingOptions AppOptions() => new()
    {
        LessonSource = () => LessonPack.LoadEmbedded(typeof(TrainingOptions).Assembly, "AIAcademy.App.Assets.training.lessons.json"),
        Branding = new TrainingBranding { HeaderText = "AI SUITE — AI ACADEMY" },
    };

    public static ServiceProvider Start(Uri standIns, TrainingOptions? options = null, Action<IServiceCollection>? more = null, string? root = null)
    {
        var services = AppCore.Services(AppCore.Configuration(standIns), root ?? AppCore.TempRoot());
        services.AddSingleton(_ => new ShellViewModel { DefaultFunctionPageKey = "help" });
        services.AddSingleton<IFeatureModule, AcademyPageStandIn>();
        more?.Invoke(services);
        services.AddTraining(options ?? AppOptions());
        var sp = services.BuildServiceProvider();
        sp.ComposeShellPages();
        return sp;
    }

    public static TrainingViewModel ViewModel(this IServiceProvider sp) => sp.GetRequiredService<TrainingViewModel>();

    public static async Task CompleteAllAsync(TrainingViewModel vm)
    {
        vm.SelectedLesson = vm.Groups[0].Lessons[0];
        await vm.MarkCompleteCommand.ExecuteAsync(null);
        while (vm.CanGoNext)
        {
            vm.SelectNextLessonCommand.Execute(null);
            await vm.MarkCompleteCommand.ExecuteAsync(null);
        }
    }

    /// <summary>What the learner does in the browser: register on the stand-in's page and open the confirmation mail.</summary>
    public static async Task RegisterAndConfirmAsync(IServiceProvider sp, Uri standIns)
    {
        var registration = sp.GetRequiredService<IRegistrationService>();
        var url = await registration.BuildRegisterUrlAsync(LicenseTier.Free);
        (await Browser.PostAsync(url, new FormUrlEncodedContent(new Dictionary<string, string> { ["email"] = Email }))).EnsureSuccessStatusCode();
        var mail = (await Browser.GetFromJsonAsync<JsonElement[]>(new Uri(standIns, $"registration/outbox?to={Email}")))!
            .Last(m => m.GetProperty("kind").GetString() == "confirm");
        (await Browser.GetAsync(new Uri(standIns, mail.GetProperty("link").GetString()))).EnsureSuccessStatusCode();
        await registration.SyncStatusAsync(LicenseTier.Free);
    }

    /// <summary>The Academy page's named controls that the lessons point at; the Academy feature is another group's.</summary>
    private sealed class AcademyPageStandIn : IFeatureModule
    {
        public string Id => "academy";
        public int Order => 0;
        public FeatureFreePolicy? FreePolicy => null;
        public System.Resources.ResourceManager? Localization => null;
        public IReadOnlyList<FeatureSettingsSection> SettingsSections => [];
        public IReadOnlyList<FeaturePageDescriptor> Pages { get; } =
        [
            new("academy", "Academy", "Menu.Academy", "School", 0, false, _ => new StackPanel
            {
                Children = { new ComboBox { Name = "ProfilePicker" }, new TextBox { Name = "ProfileNameBox" } },
            }),
        ];
    }
}
