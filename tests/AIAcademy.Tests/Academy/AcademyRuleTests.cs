using GalteVex.V2.Academy.Content;
using GalteVex.V2.Academy.Progress;
using GalteVex.V2.Academy.UI.Desktop.ViewModels;
using GalteVex.V2.Core.Storage;
using Microsoft.Extensions.DependencyInjection;
using static AIAcademy.Tests.Academy.AcademyHost;

namespace AIAcademy.Tests.Academy;

public class AcademyRuleTests
{
    private static async Task<(ServiceProvider Sp, AcademyViewModel Vm)> LearnerAsync(string bandId, string root)
    {
        var sp = Compose(root);
        var vm = sp.GetRequiredService<AcademyViewModel>();
        await vm.RefreshCommand.ExecuteAsync(null);
        await AddLearnerAsync(vm, "Sam", bandId);
        return (sp, vm);
    }

    [Fact]
    public async Task A_failed_quiz_drops_the_pages_to_the_simpler_level_and_a_second_fail_sends_the_learner_back_a_lesson()
    {
        var (sp, vm) = await LearnerAsync("builders", AppComposition.TempRoot());
        await using var _ = sp;
        var player = await OpenAsync(vm, "Asking good questions");

        await AnswerQuizAsync(player, right: false);
        Assert.False(player.Quiz!.IsPassed);
        Assert.Equal("Try again", player.Quiz.NextStepTitle);
        Assert.StartsWith("# Asking good questions\n\nTell the AI **exactly**", player.ContentMarkdown);

        player.Quiz.RestartQuizCommand.Execute(null);
        await AnswerQuizAsync(player, right: false);
        Assert.Equal("Go back to “What is AI?”", player.Quiz.NextStepTitle);
        var saved = await sp.GetRequiredService<IAcademyProgressStore>().GetAsync(vm.SelectedProfile!.Profile.Id);
        Assert.Equal(2, saved!.ConsecutiveFails["ai-basics.meet-ai.ask-well"]);
        Assert.Empty(saved.CompletedLessons);
        Assert.True(saved.Mastery["prompting"].Value < 0.5);
    }

    [Fact]
    public async Task Without_an_active_model_the_teacher_says_it_cannot_answer()
    {
        var (sp, vm) = await LearnerAsync("creators", AppComposition.TempRoot());
        await using var _ = sp;
        var player = await OpenAsync(vm, "What is AI?");

        player.AdultAskQuestion = "Why is the sky blue?";
        await player.AskTeacherCommand.ExecuteAsync(null);

        Assert.StartsWith("The teacher cannot answer right now", player.AdultReply);
    }

    [Fact]
    public async Task A_lesson_without_content_offers_the_prompt_that_generates_it_for_the_learners_age_group()
    {
        var (sp, vm) = await LearnerAsync("pioneers", AppComposition.TempRoot());
        await using var _ = sp;
        var player = await OpenAsync(vm, "What AI should not decide");

        var prompt = player.GenerationPrompt();

        Assert.True(player.IsContentMissing);
        Assert.False(player.IsCompleted);
        Assert.Contains("- Fully-qualified lessonId: ai-basics.check-answers.ai-limits", prompt);
        Assert.Contains("## `pioneers`", prompt);
        Assert.Contains("## Cross-band rules", prompt);
        Assert.DoesNotContain("`explorers`", prompt);
    }

    [Fact]
    public async Task A_learner_is_deleted_only_after_confirming_and_then_a_new_one_must_be_made()
    {
        var (sp, vm) = await LearnerAsync("lifelong", AppComposition.TempRoot());
        await using var _ = sp;
        var store = sp.GetRequiredService<IAcademyProgressStore>();

        vm.RequestDeleteProfileCommand.Execute(null);
        Assert.True(vm.IsConfirmingDelete);
        Assert.Single(await store.GetAllAsync());
        await vm.ConfirmDeleteProfileCommand.ExecuteAsync(null);

        Assert.Empty(await store.GetAllAsync());
        Assert.False(vm.HasActiveProfile);
        Assert.True(vm.IsEditingProfile);
        Assert.False(vm.CanCancelProfileEdit);
    }

    [Fact]
    public async Task A_save_while_the_progress_file_cannot_be_read_keeps_the_other_learners()
    {
        await using var sp = Compose(AppComposition.TempRoot());
        var store = sp.GetRequiredService<IAcademyProgressStore>();
        foreach (var name in new[] { "Mia", "Sam" })
            await store.SaveAsync(new LearnerProgress { Profile = new LearnerProfile(name, name, "builders", DateTimeOffset.UtcNow) });
        var file = Path.Combine(sp.GetRequiredService<ISharedStorage>().UserDataCorpus, "ai-academy", "progress.stud");

        using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None))
            await Assert.ThrowsAnyAsync<IOException>(() =>
                store.SaveAsync(new LearnerProgress { Profile = new LearnerProfile("Ada", "Ada", "builders", DateTimeOffset.UtcNow) }));

        Assert.Equal(["Mia", "Sam"], (await store.GetAllAsync()).Select(p => p.Profile.Name));
    }

    [Fact]
    public async Task A_lesson_pack_in_shared_storage_comes_before_the_built_in_lessons()
    {
        await using var sp = Compose(AppComposition.TempRoot());
        var pack = Directory.CreateDirectory(Path.Combine(sp.GetRequiredService<ISharedStorage>().Root, "academy", "packs", "school"));
        File.WriteAllText(Path.Combine(pack.FullName, "ai-basics.meet-ai.what-is-ai.creators.json"),
            """{"lessonId":"ai-basics.meet-ai.what-is-ai","title":"AI, the school version"}""");
        var store = sp.GetRequiredService<ILessonContentStore>();

        Assert.Equal("AI, the school version", (await store.GetLessonAsync("ai-basics.meet-ai.what-is-ai", "creators"))!.Title);
        Assert.Equal("What is AI?", (await store.GetLessonAsync("ai-basics.meet-ai.what-is-ai", "builders"))!.Title);
        Assert.Null(await store.GetLessonAsync("ai-basics.check-answers.ai-limits", "creators"));
    }
}
