using System.Reflection;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using GalteVex.V2.Assistant;
using GalteVex.V2.Assistant.Companion;
using GalteVex.V2.Assistant.Companion.AppUse;
using GalteVex.V2.AppUse.Desktop;
using GalteVex.V2.Core.Settings;
using GalteVex.V2.Registration;
using GalteVex.V2.Training;
using AIAcademy.Tests.AppUse;
using Microsoft.Extensions.DependencyInjection;
using StandIn.Servers;

namespace AIAcademy.Tests.Training;

public class TrainingRuleTests
{
    [AvaloniaFact]
    public async Task Certificates_and_names_need_a_finished_group_and_a_confirmed_registration()
    {
        var (server, standIns) = await StandInServers.StartAsync();
        await using var _ = server;
        await using var sp = await TrainingHost.StartAsync(standIns);
        var opened = new List<string>();
        // Built by hand so that opened.Add records every URL the view model would open in a
        // browser, instead of launching one.
        var vm = new TrainingViewModel(sp.GetRequiredService<TrainingInteractionService>(), sp.GetRequiredService<TrainingOptions>(),
            sp.GetRequiredService<IAppSettingsStore>(), sp.GetRequiredService<IRegistrationService>(), opened.Add);

        await vm.EarnCertificateCommand.ExecuteAsync(vm.Groups[0]);
        Assert.Equal("Complete every lesson in this group first.", vm.Status);
        vm.CertNameInput = " Al ";
        await vm.RequestPublishNameCommand.ExecuteAsync(null);
        // " Al " is four characters but is still refused, so the three-character minimum counts
        // the name after trimming.
        Assert.Equal("Enter the name (3+ characters) you'd like published.", vm.Status);
        // Neither refusal opens anything.
        Assert.Empty(opened);

        // Marks every lesson complete by walking forward until CanGoNext turns false.
        await TrainingHost.CompleteAllAsync(vm);
        await vm.EarnCertificateCommand.ExecuteAsync(vm.Groups[0]);
        vm.CertNameInput = "Ada";
        await vm.RequestPublishNameCommand.ExecuteAsync(null);

        // Unregistered: the register page opens twice and nothing reaches the server.
        Assert.Equal(2, opened.Count);
        Assert.All(opened, url => Assert.StartsWith(new Uri(standIns, "registration").AbsoluteUri, url));
        Assert.StartsWith("Opened registration in your browser.", vm.Status);
        Assert.Empty(vm.EarnedCertificates);
        Assert.Empty(await sp.GetRequiredService<IRegistrationService>().ListCertificatesAsync());
        // Nothing is earned, the server lists no certificates and the publish status stays empty.
        Assert.Equal("", vm.PublishStatus);
    }

    [AvaloniaFact]
    public async Task Autofill_takes_one_snapshot_that_undo_restores_and_a_new_lesson_forgets()
    {
        var (server, standIns) = await StandInServers.StartAsync();
        await using var _ = server;
        var undo = new FormUndo();
        // The app's own options plus the autofill targets and undo provider an app with forms would add.
        await using var sp = await TrainingHost.StartAsync(standIns, s =>
        {
            // Reads the app's own TrainingOptions instance so that the replacement keeps the same
            // lesson source.
            var app = (TrainingOptions)s.Single(d => d.ServiceType == typeof(TrainingOptions)).ImplementationInstance!;
            // This TrainingOptions is registered after the app's, and the container resolves the
            // last registration of a type, so the view model sees the "learner" target. The
            // dictionary ignores case, so Fill's "Learner" matches it.
            s.AddSingleton<ITrainingUndoProvider>(undo).AddSingleton(undo.Form).AddSingleton(new TrainingOptions
            {
                LessonSource = app.LessonSource,
                AutofillTargets = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase) { ["learner"] = typeof(LearnerForm) },
            });
        });
        var vm = sp.ViewModel();

        await vm.RunInteractionCommand.ExecuteAsync(Fill("Age", "9"));
        await vm.RunInteractionCommand.ExecuteAsync(Fill("Name", "Ada"));
        // An unknown VmKey; the later assertion shows it changes no field and takes no snapshot.
        await vm.RunInteractionCommand.ExecuteAsync(new LessonInteraction { Kind = "AutoFill", VmKey = "unknown", Property = "Name", Value = "x" });
        // Runs the work posted to the UI thread before checking the form.
        Dispatcher.UIThread.RunJobs();
        // Two fills took a single snapshot, and "9" arrived as the int 9.
        Assert.Equal((9, "Ada", 1, true), (undo.Form.Age, undo.Form.Name, undo.Snapshots, vm.CanUndo));

        await vm.UndoCommand.ExecuteAsync(null);
        // Undo restores the defaults, 0 and null, and then clears CanUndo.
        Assert.Equal((0, (string?)null, false), (undo.Form.Age, undo.Form.Name, vm.CanUndo));

        await vm.RunInteractionCommand.ExecuteAsync(Fill("Age", "10"));
        vm.SelectNextLessonCommand.Execute(null);
        Assert.False(vm.CanUndo);
        // The new fill took a second snapshot. Moving to the next lesson forgets it, so CanUndo is
        // false even though the snapshot is still stored.
        Assert.Equal(2, undo.Snapshots);
    }

    private static LessonInteraction Fill(string property, string value) =>
        new() { Kind = "autofill", VmKey = "Learner", Property = property, Value = value };

    public sealed class LearnerForm
    {
        public string? Name { get; set; }
        public int Age { get; set; }
    }

    /// <summary>An app's undo provider: keeps copies of the form.</summary>
    private sealed class FormUndo : ITrainingUndoProvider
    {
        /// <summary>
        /// Maps a random id to the name and age at snapshot time. Entries are never removed, so
        /// Snapshots counts every snapshot taken.
        /// </summary>
        private readonly Dictionary<string, (string?, int)> _saved = new();
        public LearnerForm Form { get; } = new();
        public int Snapshots => _saved.Count;

        public Task<string?> SnapshotAsync()
        {
            var id = Guid.NewGuid().ToString("N");
            _saved[id] = (Form.Name, Form.Age);
            return Task.FromResult<string?>(id);
        }

        public Task<bool> RestoreSnapshotAsync(string id)
        {
            // An unknown id returns false and leaves the form untouched.
            if (!_saved.TryGetValue(id, out var saved)) return Task.FromResult(false);
            (Form.Name, Form.Age) = saved;
            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// Answers resource lookups from the dictionary with a fresh UTF-8 stream on each call, and
    /// returns null for unknown names, so LoadEmbedded reads these packs without a real assembly.
    /// </summary>
    private sealed class Packs(Dictionary<string, string> json) : Assembly
    {
        public override Stream? GetManifestResourceStream(string name)
            => json.TryGetValue(name, out var text) ? new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text)) : null;
    }

    [Fact]
    public void A_module_included_by_an_included_lesson_is_loaded_once()
    {
        // Two levels of include: "top" includes "module", and "module" includes "leaf".
        var packs = new Packs(new()
        {
            ["top"] = """{"lessons":[{"id":"course","include":"module"}]}""",
            ["module"] = """{"lessons":[{"id":"unit","include":"leaf"}]}""",
            ["leaf"] = """{"lessons":[{"id":"leaf"}]}""",
        });

        var unit = Assert.Single(Assert.Single(LessonPack.LoadEmbedded(packs, "top").Lessons).Children);

        // The unit's single child is the leaf, so the nested include is expanded once and not
        // duplicated.
        Assert.Equal("leaf", Assert.Single(unit.Children).Id);
    }

    [AvaloniaFact]
    public async Task A_setup_whose_download_holds_no_characters_ends_saying_it_failed()
    {
        var (server, standIns) = await StandInServers.StartAsync();
        await using var _ = server;
        await using var sp = await TrainingHost.StartAsync(standIns);
        var vm = sp.ViewModel();
        // The command downloads through the setup's one shared client; for this run its handler sends to the stand-in.
        var shared = typeof(AssistantCharacterSetup).GetField("SharedHttp", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        // The private _handler field of HttpMessageInvoker; the finally block puts the original
        // back so that later downloads are unaffected.
        var handler = typeof(HttpMessageInvoker).GetField("_handler", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var internet = handler.GetValue(shared);
        handler.SetValue(shared, new TrainingJobTests.Codeload(standIns));
        try { await vm.SetUpCharactersCommand.ExecuteAsync(null); }
        finally { handler.SetValue(shared, internet); }
        Dispatcher.UIThread.RunJobs();

        // The status prefixes the exception's message with "Setup failed:", and no character
        // reaches the store.
        Assert.Equal("Setup failed: The download didn't contain any character folders (agent.js + map.png).", vm.SetupStatus);
        Assert.Empty(sp.GetRequiredService<AssistantController>().Store.Characters);
    }

    [AvaloniaFact]
    public async Task Characters_that_cannot_animate_are_kept_but_the_assistant_will_not_start()
    {
        var (server, standIns) = await StandInServers.StartAsync();
        await using var _ = server;
        await using var sp = await TrainingHost.StartAsync(standIns);
        var controller = sp.GetRequiredService<AssistantController>();
        var vm = sp.ViewModel();
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "Merlin.acs"), "agent");
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "text");
        // One .acs agent file, one text file and one .glb that holds only text.
        File.WriteAllText(Path.Combine(dir, "fake.glb"), "nope");

        var empty = await Record.ExceptionAsync(() => new AssistantCharacterSetup(controller.Store, new HttpClient(new TrainingJobTests.Codeload(standIns))).InstallFromClippyJsAsync(null));
        Assert.Equal("The download didn't contain any character folders (agent.js + map.png).", empty?.Message);
        Assert.False(vm.ImportAssistantFile(Path.Combine(dir, "notes.txt")).Ok);
        Assert.False(vm.ImportAssistantFile(Path.Combine(dir, "fake.glb")).Ok);
        // The text file and the fake model are rejected, and so is the folder, even though it
        // holds the .acs file.
        Assert.False(vm.ImportAssistantFolder(dir).Ok);
        var agent = vm.ImportAssistantFile(Path.Combine(dir, "Merlin.acs"));

        // The .acs file imports but cannot render, and the store keeps it.
        Assert.Equal((true, false), (agent.Ok, agent.Character!.CanRender));
        Assert.Single(controller.Store.Characters);
        Assert.Equal("Set up assistant", vm.AssistantPrimaryActionLabel);
        await vm.StartAssistantCommand.ExecuteAsync(null);
        // Because the only character cannot render, the primary action still reads set up, and
        // starting stops with the import hint.
        Assert.Equal("Import a character folder first (Help → Desktop assistant).", vm.AssistantStatus);
        vm.ClearCharactersCommand.Execute(null);
        Assert.Empty(controller.Store.Characters);
    }

    [AvaloniaFact]
    public async Task A_guide_step_drives_a_sibling_app_found_through_its_app_use_descriptor()
    {
        var go = new Avalonia.Controls.Button { Content = "Go" };
        // The step's target key, carried by a button in a window that is shown.
        AppUseAttached.SetKey(go, "guide.go");
        var window = new Avalonia.Controls.Window { Content = go };
        window.Show();
        await using var sibling = await AppUseTestHost.StartAsync("test.guide");

        var discovery = new AppUseAppDiscovery(AppUseTestHost.AppUseDir);
        var descriptor = discovery.Discover().Single(d => d.AppId == "test.guide");
        // Discovery finds the sibling's descriptor; a filter that rejects every app leaves it out.
        Assert.DoesNotContain(new AppUseAppDiscovery(AppUseTestHost.AppUseDir, _ => false).Discover(), d => d.AppId == "test.guide");
        await using var caller = new SseAppUseToolCaller(descriptor);
        var executor = new AppUseGuideStepExecutor(caller);
        // Two steps, of which only the first names a target key, so only it yields an action.
        var tour = new GuideScriptTour(new GuideScript("Sibling tour", [new GuideStep("Press Go.", "guide.go"), new GuideStep("Done.")]), executor);
        await tour.StartAsync();

        var result = await tour.PerformAsync(Assert.Single(tour.Actions));
        // Performing the action yields Attend on guide.go; locating the key returns a non-empty
        // rectangle, and an unknown key returns null.
        var rect = await executor.LocateAsync("guide.go");

        Assert.Equal(new AssistantActionResult("guide.go", AssistantGesture.Attend), result);
        Assert.True(rect is { Width: > 0, Height: > 0 });
        Assert.Null(await executor.LocateAsync("guide.none"));
        await tour.NextAsync();
        // After advancing, the last step shows "Step 2 of 2", has no next step and offers no
        // actions.
        Assert.Equal(("Step 2 of 2", false), (tour.PositionText, tour.CanGoNext));
        Assert.Empty(tour.Actions);
        window.Close();
    }
}
