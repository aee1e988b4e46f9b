using GalteVex.V2.Academy.UI.Desktop;
using GalteVex.V2.Academy.UI.Desktop.ViewModels;
using GalteVex.V2.AppHost;
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Core.Settings;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Core.Telemetry;
using GalteVex.V2.Telemetry.InstallId;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace AIAcademy.Tests.Academy;

/// <summary>
/// The Academy as the app composes it behind the Labs gate: storage, machine id, settings, the
/// Free-tier licence answer and the engine runtime, then AddAcademyFeature. Storage is a temp folder.
/// </summary>
internal static class AcademyHost
{
    public static string TempRoot() => Directory.CreateTempSubdirectory("academy-").FullName;

    public static ServiceProvider Compose(string root, Uri? modelServer = null)
    {
        var storage = new SharedStorage(root, userDataOverride: root);
        var services = new ServiceCollection().AddLogging();
        services.AddSingleton<ISharedStorage>(storage);
        services.AddSingleton<IMachineIdProvider>(new FileBackedMachineIdProvider(storage));
        services.AddSingleton<IAppSettingsStore>(new JsonAppSettingsStore(storage, "ai-academy"));
        services.AddSingleton<ILicenseService>(new CompositeLicenseService([]));
        if (modelServer is not null) services.AddHttpClient("galtevex.enginea", c => c.BaseAddress = modelServer);
        services.AddV2EngineRuntime(new V2EngineRuntimeOptions { AppId = "ai-academy", Configuration = new ConfigurationBuilder().Build() });
        services.AddAcademyFeature();
        return services.BuildServiceProvider();
    }

    public static async Task AddLearnerAsync(AcademyViewModel vm, string name, string bandId)
    {
        vm.AddProfileCommand.Execute(null);
        vm.EditProfileName = name;
        vm.EditProfileBand = vm.AgeBands.Single(b => b.Band.Id == bandId);
        await vm.SaveProfileCommand.ExecuteAsync(null);
    }

    public static IEnumerable<AcademyLessonRow> Lessons(AcademyViewModel vm) =>
        vm.Courses.SelectMany(c => c.Units).SelectMany(u => u.Lessons);

    public static async Task<LessonPlayerViewModel> OpenAsync(AcademyViewModel vm, string title)
    {
        await vm.OpenLessonCommand.ExecuteAsync(Lessons(vm).Single(l => l.Title == title));
        return vm.Player;
    }

    /// <summary>Answers every question of the open quiz, rightly or not, and checks it.</summary>
    public static async Task AnswerQuizAsync(LessonPlayerViewModel player, bool right)
    {
        foreach (var q in player.Quiz!.Questions)
        {
            if (q.IsOpen) q.SelfAssessCommand.Execute(right ? "yes" : "no");
            else q.ChooseCommand.Execute(q.Choices.First(c => c.Choice.Correct == right));
        }
        await player.Quiz.SubmitCommand.ExecuteAsync(null);
    }
}
