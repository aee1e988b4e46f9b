/*
 * Job-level tests of the Academy. Each one builds the app's full service composition over a fresh
 * temp folder through AcademyHost, then drives AcademyViewModel and LessonPlayerViewModel through
 * their commands as the UI would. It then asserts on view-model state, on the saved progress file
 * or on a live headless view. Every test runs RefreshCommand before it adds a learner. Outside
 * servers sit on a closed local port unless a test starts StandInServers. The restart test shares
 * one root across two compositions, so the second one reads what the first saved.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using GalteVex.V2.Academy.UI.Desktop.ViewModels;
using GalteVex.V2.Academy.UI.Desktop.Views;
using GalteVex.V2.AppUse.Desktop;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Providers;
using GalteVex.V2.Core.Security;
using GalteVex.V2.Core.Storage;
using Microsoft.Extensions.DependencyInjection;
using StandIn.Servers;
using static AIAcademy.Tests.Academy.AcademyHost;

namespace AIAcademy.Tests.Academy;

public class AcademyJobTests
{
    [Fact]
    public async Task Two_learners_of_different_age_groups_are_served_different_lessons_and_wording()
    {
        await using var sp = Compose(AppComposition.TempRoot());
        var vm = sp.GetRequiredService<AcademyViewModel>();
        // On an empty root, the refresh leaves the view model editing a first profile with cancel
        // turned off, which the two asserts pin.
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.True(vm.IsEditingProfile);
        Assert.False(vm.CanCancelProfileEdit);

        // Each learner's lesson titles, guidance flag and page text are captured before the next
        // learner is added, because after Sam is added the view model shows Sam's courses and
        // flags, as the asserts below show.
        await AddLearnerAsync(vm, "Mia", "explorers");
        var miaLessons = Lessons(vm).Select(l => l.Title).ToList();
        var miaGuidance = vm.ShowAdultGuidance;
        var miaPage = (await OpenAsync(vm, "What is AI?")).ContentMarkdown;

        await AddLearnerAsync(vm, "Sam", "builders");
        var samPage = (await OpenAsync(vm, "What is AI?")).ContentMarkdown;

        // Mia (explorers) gets two lessons. Sam (builders) gets two courses with five lessons in
        // all. The same lesson title is worded differently for each band.
        Assert.Equal(["What is AI?", "Asking good questions"], miaLessons);
        Assert.Equal(["AI basics", "AI apps at work"], vm.Courses.Select(c => c.Title));
        Assert.Equal(5, Lessons(vm).Count());
        Assert.True(miaGuidance);
        Assert.False(vm.ShowAdultGuidance);
        Assert.Contains("lots and lots of pictures", miaPage);
        Assert.Contains("learn patterns", samPage);
        Assert.Equal(["Mia", "Sam"], vm.Profiles.Select(p => p.Profile.Name));
    }

    [Fact]
    public async Task A_passed_quiz_is_saved_encrypted_and_the_learner_and_progress_come_back_after_a_restart()
    {
        // Both compositions share this root; the second one plays the app after a restart.
        var root = AppComposition.TempRoot();
        await using (var sp = Compose(root))
        {
            var vm = sp.GetRequiredService<AcademyViewModel>();
            await vm.RefreshCommand.ExecuteAsync(null);
            await AddLearnerAsync(vm, "Sam", "builders");
            var player = await OpenAsync(vm, "What is AI?");
            // Mia is added while Sam's player is still open, and then that player's quiz is
            // answered. After the restart, Sam is selected and holds the completion, so the result
            // goes to the player's learner, not to the one added last.
            await AddLearnerAsync(vm, "Mia", "explorers");

            await AnswerQuizAsync(player, right: true);

            Assert.True(player.Quiz!.IsPassed);
            Assert.True(player.IsCompleted);
            Assert.Equal("Next up: Asking good questions.", player.Quiz.NextStepDescription);
            // The progress file sits under the shared storage's user-data corpus at
            // ai-academy/progress.stud, and its raw bytes must look protected to
            // UserDataProtector.
            var file = Path.Combine(sp.GetRequiredService<ISharedStorage>().UserDataCorpus, "ai-academy", "progress.stud");
            Assert.True(UserDataProtector.LooksProtected(File.ReadAllBytes(file)));
        }

        await using (var sp = Compose(root))
        {
            var vm = sp.GetRequiredService<AcademyViewModel>();
            await vm.RefreshCommand.ExecuteAsync(null);

            Assert.Equal("Sam", vm.SelectedProfile!.Profile.Name);
            // Sam has five lessons, so one completed lesson gives 1 / 5 = 20 percent.
            Assert.Equal(20, vm.ProgressPercent);
            Assert.True(Lessons(vm).Single(l => l.Title == "What is AI?").Completed);
            Assert.DoesNotContain(vm.RecommendedLessons, l => l.Title == "What is AI?");
            Assert.NotNull(vm.LastActivityText);
        }
    }

    [Fact]
    public async Task The_teacher_streams_an_answer_from_the_active_model_under_the_learners_persona()
    {
        // StandInServers answers the OpenAI-style chat routes. Disposing the server at the end of
        // the test stops it.
        var (server, baseUri) = await StandInServers.StartAsync();
        await using var _ = server;
        await using var sp = Compose(AppComposition.TempRoot(), baseUri);
        // The provider as the learner configures it in the model picker: the stand-in's OpenAI-style routes.
        await sp.GetRequiredService<IProviderCredentialStore>().SetAsync("cloud-openai",
            new ProviderCredential { ApiKey = "standin-key", BaseUrl = new Uri(baseUri, "cloud/v1").AbsoluteUri });
        // The provider id in this key is the one the credential was stored under just above.
        await sp.GetRequiredService<IAIEngineService>().SetActiveModelAsync(new ModelKey("cloud-openai", "standin-gpt-mini", "default"));
        var vm = sp.GetRequiredService<AcademyViewModel>();
        await vm.RefreshCommand.ExecuteAsync(null);
        await AddLearnerAsync(vm, "Sam", "builders");
        var player = await OpenAsync(vm, "What is AI?");
        var updates = 0;
        // Counts AdultReply change notifications. More than three shows that the reply arrived in
        // pieces, not all at once.
        player.PropertyChanged += (_, e) => updates += e.PropertyName == nameof(player.AdultReply) ? 1 : 0;

        player.AdultAskQuestion = "What can AI not do?";
        await player.AskTeacherCommand.ExecuteAsync(null);

        // Two messages: the persona with the lesson grounding, then the question.
        Assert.StartsWith("[standin-gpt-mini] You said: What can AI not do? (2 messages,", player.AdultReply);
        Assert.True(updates > 3);
        // The loading flag must be cleared once the stream has ended.
        Assert.False(player.IsAdultAskLoading);
    }

    [AvaloniaFact]
    public async Task A_demo_asks_before_it_drives_another_app_and_drives_this_app_through_app_use()
    {
        // Runs on Avalonia's headless UI thread. The shell comes from the app's post-gate steps,
        // and its active page must be the AcademyView. That view is shown in a window so its
        // controls exist for App-Use to find.
        await using var sp = Compose(AppComposition.TempRoot());
        var shell = await AppComposition.AfterGateAsync(sp);
        var view = Assert.IsType<AcademyView>(shell.ActivePage!.Content);
        var window = new Window { Content = view };
        window.Show();
        var vm = (AcademyViewModel)view.DataContext!;
        await vm.RefreshCommand.ExecuteAsync(null);
        await AddLearnerAsync(vm, "Sam", "builders");

        var chat = (await OpenAsync(vm, "Your first chat")).Activities.Single();
        // The first press only describes what will be typed into chat.input and asks for a second
        // press. The second press then tries to drive AI Chatbot.
        await chat.RunCommand.ExecuteAsync(null);
        Assert.Contains("type “Give me three ideas for a rainy afternoon.” into chat.input", chat.StatusDetail);
        Assert.EndsWith("Press **Show me** again to let Academy drive AI Chatbot.", chat.StatusDetail);
        await chat.RunCommand.ExecuteAsync(null);
        // Drains the UI dispatcher queue, so work the command posted has run before the status is
        // read.
        Dispatcher.UIThread.RunJobs();
        // No AI Chatbot has published an App-Use endpoint here.
        Assert.Equal("AI Chatbot is not running. Open it, then press **Show me** again.", chat.StatusDetail);

        var demo = (await OpenAsync(vm, "Asking good questions")).Activities.Single();
        // The lesson player's ask box is found in the live logical tree and given the App-Use key
        // that the demo targets.
        var box = view.GetLogicalDescendants().OfType<LessonPlayerView>().Single().FindControl<TextBox>("AskTeacherBox")!;
        AppUseAttached.SetKey(box, "AskTeacherBox");
        var typed = new List<string?>();
        // Records every Text value, so the typed question is seen even though the box is cleared
        // afterwards.
        box.PropertyChanged += (_, e) => { if (e.Property == TextBox.TextProperty) typed.Add(box.Text); };
        await demo.RunCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();

        Assert.Contains("What can AI not do?", typed);
        Assert.Equal("", box.Text);
        Assert.Equal("Now type your own clear question and press **Ask**.", demo.StatusDetail);
        window.Close();
    }
}
