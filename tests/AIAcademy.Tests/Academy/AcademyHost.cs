using GalteVex.V2.Academy.UI.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace AIAcademy.Tests.Academy;

/// <summary>
/// The Academy as the app composes it behind the Labs gate (the app's whole composition, Free tier),
/// with storage in a temp folder and the outside servers on the stand-ins, or on a closed port.
/// </summary>
internal static class AcademyHost
{

    public static ServiceProvider Compose(string root, Uri? standIns = null)
        => AppComposition.Compose(AppComposition.Configuration(standIns ?? new Uri("http://127.0.0.1:9/")), root);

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
