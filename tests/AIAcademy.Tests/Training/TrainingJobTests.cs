/*
 * Exercises the Help centre's training view model inside the fully composed app, with each test
 * starting its own StandInServers and a TrainingHost provider already moved to Help. The tests
 * cover the embedded pack's groups and lessons, running interactions and marking lessons complete
 * with undo, and certificates and name requests after registering through the servers. They also
 * install an assistant character from files uploaded to the servers, then tour the lessons with an
 * overlay on a hand-made stage. Codeload reroutes the character download to the local server, and
 * PutAsync uploads the files it will fetch.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using GalteVex.V2.Assistant;
using GalteVex.V2.Core.Assistant;
using GalteVex.V2.Core.Settings;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Features;
using GalteVex.V2.Registration;
using GalteVex.V2.Training.Resources;
using GalteVex.V2.Training.Views;
using GalteVex.V2.UI.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using StandIn.Servers;

namespace AIAcademy.Tests.Training;

public class TrainingJobTests
{
    /// <summary>The Blank placeholder character: a clippy.js agent.js and a transparent 124×93 map.png.</summary>
    internal const string BlankAgentJs = """
        clippy.ready('Blank', {"overlayCount":1,"framesize":[124,93],"animations":{
         "Idle1_1":{"frames":[{"duration":200,"images":[[0,0]]}]},
         "Explain":{"frames":[{"duration":200,"images":[[0,0]]}]},
         "GoodBye":{"frames":[{"duration":200,"images":[[0,0]]}]}}});
        """;
    /// <summary>
    /// Bytes uploaded as the character's map.png next to BlankAgentJs.
    /// </summary>
    internal static readonly byte[] BlankMapPng = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAHwAAABdCAYAAABn7gItAAAARElEQVR42u3BgQAAAADDoPlTX+EAVQEAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAJcBtI0AAXk8dDcAAAAASUVORK5CYII=");

    [AvaloniaFact]
    public async Task The_help_page_shows_the_lessons_of_the_embedded_pack()
    {
        var (server, standIns) = await StandInServers.StartAsync();
        await using var _ = server;
        // Declared after the server, so await using disposes the provider first and the server
        // last.
        await using var sp = await TrainingHost.StartAsync(standIns);
        var shell = sp.GetRequiredService<ShellViewModel>();

        // Once TrainingHost has moved the shell to help, the active page's content is the
        // TrainingView bound to the training view model.
        var view = Assert.IsType<TrainingView>(shell.ActivePage!.Content);
        var vm = Assert.IsType<GalteVex.V2.Training.TrainingViewModel>(view.DataContext);
        // Shown in a window so the view's visual tree exists for the TextBlock search below.
        var window = new Window { Content = view };
        window.Show();

        var group = Assert.Single(vm.Groups);
        Assert.Equal("Getting started", group.CertificateTitle);
        Assert.Equal(["Welcome to AI Academy", "Using Help"], group.Lessons.Select(l => l.Title));
        Assert.Equal("Switching learners", Assert.Single(group.Lessons[0].Children).Title);
        // The count of 3 includes the child lesson: two top-level lessons plus Switching learners
        // under the first one.
        Assert.Equal(("Lesson 1 of 3", "0 / 3 lessons complete"), (vm.LessonPositionText, vm.ProgressText));
        Assert.Contains(view.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "The Academy page holds learners and lessons.");
        // The help page's localization key resolves through TrainingStrings to its title.
        var page = sp.GetServices<IFeatureModule>().SelectMany(m => m.Pages).Single(p => p.Id == "help");
        Assert.Equal("Help", TrainingStrings.ResourceManager.GetString(page.LocalizationKey));
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_lessons_steps_run_it_is_marked_complete_and_the_next_lesson_follows()
    {
        var (server, standIns) = await StandInServers.StartAsync();
        await using var _ = server;
        await using var sp = await TrainingHost.StartAsync(standIns);
        var vm = sp.ViewModel();
        var shell = sp.GetRequiredService<ShellViewModel>();
        // Steps of the lesson selected on arrival, which is the pack's first lesson.
        var steps = vm.SelectedLesson!.Model.Steps;

        // The first step's interaction moves the shell to academy, as the next line checks.
        await vm.RunInteractionCommand.ExecuteAsync(steps[0].Interactions[0]);
        Assert.Equal("academy", shell.ActivePage!.Id);
        await vm.RunInteractionCommand.ExecuteAsync(steps[1].Interactions[0]);
        await vm.MarkCompleteCommand.ExecuteAsync(null);
        vm.SelectNextLessonCommand.Execute(null);
        // After undo the status is empty and nothing is left to undo, yet both the completion and
        // the new selection remain.
        await vm.UndoCommand.ExecuteAsync(null);

        Assert.Equal("", vm.Status);
        Assert.False(vm.CanUndo);
        Assert.Equal(("Switching learners", "Lesson 2 of 3", "1 / 3 lessons complete"), (vm.SelectedLesson!.Title, vm.LessonPositionText, vm.ProgressText));
        // Completion is persisted as a list of lesson ids under help.completed_lessons, holding
        // only the first lesson's id.
        Assert.Equal(["help.start"], sp.GetRequiredService<IAppSettingsStore>().Get<List<string>>("help.completed_lessons"));
    }

    [AvaloniaFact]
    public async Task A_registered_learner_earns_the_certificate_of_a_finished_group()
    {
        var (server, standIns) = await StandInServers.StartAsync();
        await using var _ = server;
        await using var sp = await TrainingHost.StartAsync(standIns);
        // Registers and confirms through the servers before any certificate work.
        await TrainingHost.RegisterAndConfirmAsync(sp, standIns);
        var vm = sp.ViewModel();
        // Marks every lesson complete by walking Next from the first lesson until CanGoNext is
        // false.
        await TrainingHost.CompleteAllAsync(vm);

        await vm.EarnCertificateCommand.ExecuteAsync(vm.Groups[0]);

        var earned = Assert.Single(vm.EarnedCertificates);
        Assert.Equal(("Getting started", "Getting started"), (earned.GroupId, earned.GroupTitle));
        // The certificate earned in the view model is the one the registration service lists.
        Assert.Equal(earned.CertificateId, Assert.Single(await sp.GetRequiredService<IRegistrationService>().ListCertificatesAsync()).CertificateId);
        // Here no main window exists for the save picker.
        Assert.Equal("No window for the save dialog.", vm.Status);
    }

    [AvaloniaFact]
    public async Task A_registered_learner_asks_for_a_published_name()
    {
        var (server, standIns) = await StandInServers.StartAsync();
        await using var _ = server;
        await using var sp = await TrainingHost.StartAsync(standIns);
        await TrainingHost.RegisterAndConfirmAsync(sp, standIns);
        var vm = sp.ViewModel();

        // The request stores this name under help.cert_name and reports it as pending review.
        vm.CertNameInput = "Ada Lovelace";
        await vm.RequestPublishNameCommand.ExecuteAsync(null);

        Assert.Equal("Name submitted for review.", vm.Status);
        Assert.Equal("“Ada Lovelace” — pending review.", vm.PublishStatus);
        Assert.Equal("Ada Lovelace", sp.GetRequiredService<IAppSettingsStore>().Get<string>("help.cert_name"));
    }

    [AvaloniaFact]
    public async Task Characters_set_up_from_the_download_are_kept_and_the_assistant_tours_the_lessons()
    {
        var (server, standIns) = await StandInServers.StartAsync();
        await using var _ = server;
        // Uploads the character files under the path the setup downloads from, before the provider
        // is built.
        await PutAsync(standIns, "agents/Blank/agent.js", System.Text.Encoding.UTF8.GetBytes(BlankAgentJs));
        await PutAsync(standIns, "agents/Blank/map.png", BlankMapPng);
        await using var sp = await TrainingHost.StartAsync(standIns);
        var controller = sp.GetRequiredService<AssistantController>();
        var vm = sp.ViewModel();

        // Builds a setup over the controller's store with an HttpClient whose Codeload handler
        // redirects its downloads.
        var installed = await new AssistantCharacterSetup(controller.Store, new HttpClient(new Codeload(standIns))).InstallFromClippyJsAsync(null);

        Assert.Equal("Blank", Assert.Single(installed).Name);
        Assert.True(sp.GetRequiredService<IAssistantSetupLauncher>().IsSetUp);
        // A new AssistantCharacterStore over the same shared storage reads back the same
        // characters, so the install is persisted.
        Assert.Equal(installed, new AssistantCharacterStore(sp.GetRequiredService<ISharedStorage>()).Characters);
        Assert.Equal("Start assistant", vm.AssistantPrimaryActionLabel);

        // Headless there is no app window lifetime, so the overlay is attached to a stage by hand below.
        await vm.StartAssistantCommand.ExecuteAsync(null);
        Assert.Equal("The desktop assistant needs the main app window.", vm.AssistantStatus);
        // The tour is then driven directly through the controller.
        var tour = controller.Tour!;
        await tour.StartAsync();
        // Step 1 of the lesson's two steps, and topic 1 of the three lessons.
        Assert.Equal(("Welcome to AI Academy", "Step 1 of 2 · Topic 1 of 3"), (tour.Title, tour.PositionText));
        await tour.NextAsync();
        // Performing step 2's only action returns the control name and gesture to point at, and
        // leaves the shell on academy.
        var pointed = await tour.PerformAsync(Assert.Single(tour.Actions));
        Assert.Equal(new AssistantActionResult("ProfileNameBox", AssistantGesture.Pulse), pointed);
        var shell = sp.GetRequiredService<ShellViewModel>();
        Assert.Equal("academy", shell.ActivePage!.Id);

        var stage = new Canvas();
        // The page content and the stage share a Panel, with the stage laid over the page.
        var window = new Window { Width = 900, Height = 700, Content = new Panel { Children = { shell.ActivePage.Content!, stage } } };
        window.Show();
        var overlay = new AssistantOverlay(controller);
        overlay.AttachTo(stage);
        overlay.RefreshCharacters();
        overlay.RefreshTour();
        // Pointing at the name box puts its explanation text on the stage and places the character
        // at a positive left offset.
        await overlay.PointAtByNameAsync("ProfileNameBox", AssistantGesture.Explain);

        Assert.Contains(stage.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Type a learner's first name here.");
        // The character is the stage Border whose child has BlankAgentJs's 124×93 frame size.
        var character = stage.Children.OfType<Border>().Single(b => b.Child is { Width: 124, Height: 93 });
        Assert.True(Canvas.GetLeft(character) > 0);
        // Going Next past the tour's last step moves the view model on to the next lesson.
        await tour.NextAsync();
        Assert.Equal("Switching learners", vm.SelectedLesson!.Title);
        overlay.Detach();
        window.Close();
    }

    /// <summary>
    /// Uploads a file under the server's codeload path, which is where Codeload sends the setup's
    /// downloads.
    /// </summary>
    internal static async Task PutAsync(Uri standIns, string path, byte[] content)
        => (await new HttpClient().PutAsync(new Uri(standIns, "codeload/clippyjs/clippy.js/files/" + path), new ByteArrayContent(content))).EnsureSuccessStatusCode();

    /// <summary>Sends the setup's GitHub codeload requests to the stand-in.</summary>
    internal sealed class Codeload(Uri standIns) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Any request to another host fails the test, so the setup must fetch only from
            // codeload.github.com.
            Assert.Equal("codeload.github.com", request.RequestUri!.Host);
            // Keeps the request path under a codeload prefix on the local base; for example,
            // /clippyjs/clippy.js/files/agents/Blank/agent.js maps to the path PutAsync uploaded
            // to.
            request.RequestUri = new Uri(standIns, "codeload" + request.RequestUri.AbsolutePath);
            return base.SendAsync(request, ct);
        }
    }
}
