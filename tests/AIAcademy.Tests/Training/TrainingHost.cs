using System.Net.Http.Json;
using System.Text.Json;
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Registration;
using GalteVex.V2.Training;
using Microsoft.Extensions.DependencyInjection;

namespace AIAcademy.Tests.Training;

/// <summary>
/// The Help centre as AIAcademyApp composes it (the app's whole composition, with AddTraining and the
/// embedded lesson pack), after the gate, with the shell moved to Help.
/// </summary>
internal static class TrainingHost
{
    public const string Email = "learner@school.example";
    private static readonly HttpClient Browser = new();

    /// <param name="notInTheApp">What an app that autofills its forms adds; this program adds none.</param>
    public static async Task<ServiceProvider> StartAsync(Uri standIns, Action<IServiceCollection>? notInTheApp = null)
    {
        var sp = AppComposition.Compose(AppComposition.Configuration(standIns), Directory.CreateTempSubdirectory("training-").FullName, notInTheApp);
        (await AppComposition.AfterGateAsync(sp)).NavigateTo("help");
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
}
