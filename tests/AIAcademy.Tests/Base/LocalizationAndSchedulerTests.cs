/*
 * Holds two unrelated base-service tests. The first builds the localization service over a
 * temporary settings store and the shared strings, then checks that a culture switch is saved,
 * raises the change event once, falls back for missing keys and wraps text under the pseudo
 * locale. The second drives the adaptive background scheduler with a stub that reports an idle
 * machine and a permissive policy. It checks that queued work runs by priority and that Low work
 * waits while the user has paused.
 */
using GalteVex.V2.BackgroundWork;
using GalteVex.V2.Core.Settings;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Localization;
using GalteVex.V2.Localization.Resources;
using Microsoft.Extensions.DependencyInjection;

namespace AIAcademy.Tests.Base;

public class LocalizationAndSchedulerTests
{
    [Fact]
    public async Task Culture_switch_is_kept_missing_keys_fall_back_and_pseudo_wraps()
    {
        var settings = new JsonAppSettingsStore(new SharedStorage(Directory.CreateTempSubdirectory().FullName), "ai-academy");
        var localization = new ServiceCollection()
            .AddSingleton<IAppSettingsStore>(settings)
            .AddLocalization([SharedStrings.ResourceManager], allowPseudoLoc: true)
            .BuildServiceProvider().GetRequiredService<ILocalizationService>();
        var switches = 0;
        localization.CurrentCultureChanged += (_, _) => switches++;

        await localization.SetCultureAsync("fr");

        Assert.Equal("fr", localization.CurrentCulture.Name);
        Assert.Equal("fr", settings.Get<string>("ui.culture"));
        Assert.Equal(1, switches);
        // Under "fr" this key still reads "Save", and a key with no entry anywhere comes back as
        // the key itself.
        Assert.Equal("Save", localization.Get("Common.Save"));
        Assert.Equal("No.Such.Key", localization.Get("No.Such.Key"));

        await localization.SetCultureAsync(PseudoLocalizer.PseudoLocaleName);

        // Under the pseudo locale the text equals PseudoLocalizer.Wrap applied to the plain value,
        // and differs from it.
        Assert.Equal(PseudoLocalizer.Wrap("Save"), localization.Get("Common.Save"));
        Assert.NotEqual("Save", localization.Get("Common.Save"));
    }

    /// <summary>
    /// One stub fills all four roles: zero CPU, no user activity, enabled, no allowed-hours window
    /// and loose ceilings, so the user pause is the only thing that can hold work back.
    /// </summary>
    private sealed class Idle : ICpuUsageProbe, IForegroundActivityMonitor, IBackgroundIndexingController, IBackgroundPressurePolicy
    {
        public double? SampleSystemUsage() => 0;
        public bool IsUserActive => false;
        public bool Enabled => true;
        /// <summary>
        /// One worker at a time means the blocker holds all queued work until the gate opens, after
        /// which priority decides the order.
        /// </summary>
        public int MaxParallel => 1;
        public bool PauseWhileUserActive => true;
        public double CpuCeiling => 0.8;
        public double MinFreeMemoryFraction => 0.1;
        public int GpuTempCeilingC => 80;
        public TimeSpan? AllowedHoursStart => null;
        public TimeSpan? AllowedHoursEnd => null;
    }

    [Fact]
    public async Task Work_runs_by_priority_and_low_work_waits_while_paused()
    {
        var idle = new Idle();
        await using var scheduler = new AdaptiveBackgroundWorkScheduler(idle, idle, idle, policy: idle);
        var order = new List<string>();
        var gate = new TaskCompletionSource();
        // Paused before anything is enqueued, so all four items are queued together behind the
        // pause.
        scheduler.SetUserPaused(true);
        // The dispatcher may be mid-pass from before the pause; enqueue once it has seen the pause.
        Assert.True(await AppComposition.EventuallyAsync(() => scheduler.IsThrottled));
        // Normal work still runs while paused; it awaits the gate, so it keeps the single worker
        // busy while the rest queue up.
        var blocker = scheduler.EnqueueAsync(_ => gate.Task, WorkPriority.Normal, "blocker");
        var low = scheduler.EnqueueAsync(_ => { lock (order) order.Add("low"); return Task.CompletedTask; }, WorkPriority.Low);
        var normal = scheduler.EnqueueAsync(_ => { lock (order) order.Add("normal"); return Task.CompletedTask; });
        var high = scheduler.EnqueueAsync(_ => { lock (order) order.Add("high"); return Task.CompletedTask; }, WorkPriority.High);

        // Releasing the blocker lets High run before Normal; Low stays queued because of the
        // pause.
        gate.SetResult();
        await Task.WhenAll(blocker, normal, high);
        // Gives Low time in which it would have run if the pause were not holding it back.
        await Task.Delay(300);

        Assert.Equal(["high", "normal"], order);
        Assert.True(scheduler.IsThrottled);
        // Lifting the pause releases Low, and its wait is bounded at five seconds so a stuck item
        // fails the test.
        scheduler.SetUserPaused(false);
        await low.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(["high", "normal", "low"], order);
    }
}
