/*
 * Drives one activity's panel in the lesson player. At construction it looks up the app the
 * activity names, and when one is found an availability check starts without being awaited. That
 * check's result drives the app card's flags and message. For an activity tied to an app, running
 * the demo takes two presses: the first only lists the steps, and the second plays them. Each
 * progress report is rewritten into StatusDetail. When the app cannot be driven or a step fails,
 * the storyboard is shown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteVex.V2.Academy.Content;
using GalteVex.V2.Academy.Demo;

namespace GalteVex.V2.Academy.UI.Desktop.ViewModels;

/// <summary>
/// One hands-on activity of the open lesson: runs its demo through <see cref="DemoPlayer"/> and,
/// when it uses another app, shows that app's card (installed, missing, coming soon, unknown).
/// A demo in another app first explains what it will do there and runs only when asked again.
/// </summary>
public partial class LessonActivityRow : ObservableObject
{
    private readonly LessonActivity _activity;
    private readonly DemoPlayer _demos;
    private readonly IAcademyAppAccess _apps;
    private readonly AcademyAppInfo? _app;
    /// <summary>
    /// Set by the first press of Show me and cleared by the second, so each later run again shows
    /// the step list first.
    /// </summary>
    private bool _confirmed;
    /// <summary>
    /// Holds the yourTurn text so that a following "done" report keeps it instead of replacing it
    /// with "Done.".
    /// </summary>
    private string? _yourTurn;

    public LessonActivityRow(LessonActivity activity, DemoPlayer demos, IAcademyAppAccess apps)
    {
        _activity = activity;
        _demos = demos;
        _apps = apps;
        _app = AcademyAppDirectory.Find(activity.AppId);
        // The storyboard is visible from the start only when the activity is not a runnable demo.
        // For a demo it appears later, from Report.
        ShowStoryboard = Storyboard.Count > 0 && !IsDemo;
        // The check is not awaited, so the app card starts in the unknown state until the result
        // arrives.
        if (_app is not null) _ = RecheckAsync();
    }

    public string Title => _activity.Title;

    /// <summary>The other app the activity runs in; null when it runs in Academy.</summary>
    public string? AppDisplayName => _app?.DisplayName;

    public string? Instructions => _activity.Instructions;

    public IReadOnlyList<StoryboardFrame> Storyboard => _activity.StoryboardAlt ?? [];

    [ObservableProperty] private string? _statusDetail;
    [ObservableProperty] private bool _showStoryboard;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRunDemo))]
    private bool _isRunning;

    /// <summary>
    /// A demo-kind activity with no steps does not count as a demo, so CanRunDemo stays false for
    /// it.
    /// </summary>
    private bool IsDemo => _activity.Kind == LessonActivity.KindDemo && _activity.Steps is { Count: > 0 };

    public bool CanRunDemo => IsDemo && !IsRunning;

    public bool ShowAppCard => _app is not null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AppIsInstalled), nameof(AppIsMissing), nameof(AppIsComingSoon), nameof(AppStateUnknown), nameof(CanGetApp), nameof(CanRecheckApp))]
    private AcademyAppAvailability? _availability;

    public bool AppIsInstalled => Availability?.IsInstalled == true;

    public bool AppIsMissing => Availability?.IsNotInstalled == true;

    public bool AppIsComingSoon => Availability?.IsComingSoon == true;

    public bool AppStateUnknown => Availability is null || Availability.IsUnknown;

    /// <summary>
    /// AppIsMissing being true means Availability is not null, which backs the null-forgiving read.
    /// </summary>
    public bool CanGetApp => AppIsMissing && Availability!.StoreUrl is not null;

    public bool CanRecheckApp => AppIsMissing || AppStateUnknown;

    [ObservableProperty] private string? _appCardMessage;
    [ObservableProperty] private bool _isAppBusy;

    private string AppName => _app?.DisplayName ?? "AI Academy";

    [RelayCommand]
    private async Task RunAsync()
    {
        if (_app is not null && !_confirmed)
        {
            _confirmed = true;
            StatusDetail = $"**Show me** will bring {AppName} to the front and do this in it:\n\n"
                           + string.Join("\n", _activity.Steps!.Select(s => "- " + Describe(s)))
                           + $"\n\nPress **Show me** again to let Academy drive {AppName}.";
            return;
        }

        // The flag is reset before playing, so the next press goes back to the explanation. A
        // previous yourTurn text is cleared so it cannot leak into this run's "done".
        _confirmed = false;
        _yourTurn = null;
        IsRunning = true;
        try
        {
            // Progress<T> captures the current synchronization context when it is created, so
            // Report runs on that context.
            await _demos.PlayAsync(_activity, new Progress<DemoProgress>(Report));
        }
        finally
        {
            // This runs in finally, so the run button comes back even when PlayAsync throws.
            IsRunning = false;
        }
    }

    [RelayCommand]
    private async Task OpenAppAsync()
    {
        IsAppBusy = true;
        // The message is set only on failure, so a successful open leaves the earlier card message
        // in place.
        if (!await _apps.TryOpenAsync(_app!.ContentAppId)) AppCardMessage = $"{AppName} could not be opened.";
        IsAppBusy = false;
    }

    [RelayCommand]
    private async Task GetAppAsync()
    {
        IsAppBusy = true;
        if (!await _apps.TryOpenStoreAsync(_app!.ContentAppId)) AppCardMessage = $"The page to get {AppName} could not be opened.";
        IsAppBusy = false;
    }

    /// <summary>Asks again whether the app is installed.</summary>
    public async Task RecheckAsync()
    {
        if (_app is null) return;
        IsAppBusy = true;
        Availability = await _apps.GetAsync(_app.ContentAppId);
        // A null availability falls to the default branch, which gives the "cannot tell" message.
        AppCardMessage = Availability?.State switch
        {
            AcademyAppState.Installed => $"This activity uses {AppName}, which is installed.",
            AcademyAppState.NotInstalled => $"This activity uses {AppName}, which is not installed yet.",
            AcademyAppState.NotPublished => $"This activity uses {AppName}, which is not available yet.",
            _ => $"This activity uses {AppName}. Academy cannot tell whether it is installed.",
        };
        IsAppBusy = false;
    }

    private void Report(DemoProgress progress)
    {
        // Example: StepIndex 0 with three steps reads "Step 1 of 3", using the step's narration
        // when it has one. A "yourTurn" report stores its text and shows it, and "done" then keeps
        // showing it. An unknown phase leaves the current text.
        StatusDetail = progress.Phase switch
        {
            "checking" => $"Getting {AppName} ready…",
            "degraded" => progress.Availability switch
            {
                DemoAvailability.NotRunning => $"{AppName} is not running. Open it, then press **Show me** again.",
                DemoAvailability.EndpointDisabled => $"{AppName} does not accept demos right now. Turn on App-Use in its settings, then try again.",
                _ => $"{AppName} cannot be driven from here.",
            },
            "step" => $"Step {progress.StepIndex + 1} of {_activity.Steps!.Count}: {progress.Step?.Narration ?? Describe(progress.Step!)}",
            "failed" => $"Step {progress.StepIndex + 1} did not work: {progress.Detail}",
            "yourTurn" => _yourTurn = progress.Detail ?? "Your turn!",
            "done" => _yourTurn ?? "Done.",
            _ => StatusDetail,
        };
        // When the app cannot be driven, the storyboard tells the same steps in pictures and words.
        if (progress.Phase is "degraded" or "failed") ShowStoryboard = Storyboard.Count > 0;
    }

    /// <summary>
    /// An action not listed here falls back to its raw name followed by the target.
    /// </summary>
    private static string Describe(DemoStep step) => step.Action switch
    {
        DemoStep.ActionFill => $"type “{step.Value}” into {step.Target}",
        DemoStep.ActionClick => $"press {step.Target}",
        DemoStep.ActionSelect => $"choose “{step.Value}” in {step.Target}",
        DemoStep.ActionToggle => $"turn {step.Target} {step.Value}",
        DemoStep.ActionWait => "wait a moment",
        DemoStep.ActionAssert => $"check that {step.Target} shows “{step.Value}”",
        _ => $"{step.Action} {step.Target}",
    };
}
