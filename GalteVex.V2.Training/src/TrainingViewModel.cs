/*
 * Backs a lesson-browsing screen. The constructor loads the saved completion set and certificate
 * name from the optional settings store, builds lesson groups from the lesson source, selects the
 * first lesson and starts loading certificates in the background. Navigation, position text and
 * progress all use one depth-first list from AllLessons, so tree order is the order Previous and
 * Next walk. Completed lesson ids sit in a case-insensitive set that MarkComplete persists and
 * RecomputeProgress rolls up into totals and per-group completion. Assistant and certificate
 * commands delegate to optional services, and most of them set a status message instead of acting
 * when their service is null.
 */
using System.Collections.ObjectModel;
using GalteVex.V2.Assistant;
using GalteVex.V2.Core.Settings;
using GalteVex.V2.Registration;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GalteVex.V2.Training;

public sealed partial class TrainingViewModel : ObservableObject
{
    /// <summary>
    /// Runs lesson interactions and holds the undo snapshot; its snapshot is reset on every
    /// selection change.
    /// </summary>
    private readonly TrainingInteractionService _interactions;
    private readonly TrainingOptions _options;
    /// <summary>
    /// When null, progress and the certificate name are neither loaded nor saved, so every lesson
    /// starts incomplete for the session.
    /// </summary>
    private readonly IAppSettingsStore? _settings;
    private readonly IRegistrationService? _registration;
    private readonly Action<string>? _openUrl;
    private readonly AssistantController? _assistant;

    public TrainingViewModel(TrainingInteractionService interactions, TrainingOptions options,
        IAppSettingsStore? settings = null, IRegistrationService? registration = null,
        Action<string>? openUrl = null, AssistantController? assistant = null)
    {
        _interactions = interactions;
        _options = options;
        _settings = settings;
        _registration = registration;
        _openUrl = openUrl;
        _assistant = assistant;
        // Only replaces the default prompt text when the controller already has renderable
        // characters.
        UpdateAssistantStatus();

        // Must be filled before the lesson loop below, because BuildLessonVm reads it to set each
        // IsComplete flag. Ids are compared case-insensitively.
        _completed = new HashSet<string>(_settings?.Get<List<string>>(options.ProgressSettingsKey) ?? new List<string>(),
            StringComparer.OrdinalIgnoreCase);
        // Assigns the backing field directly, so OnCertNameInputChanged does not fire and write
        // the loaded value straight back to settings.
        _certNameInput = _settings?.Get<string>(options.CertificateNameSettingsKey) ?? "";

        // GroupBy keeps first-appearance order. A group's version is the highest GroupVersion
        // among its lessons, so versions 1, 3 and 2 give 3.
        foreach (var group in options.LessonSource().Lessons.GroupBy(l => l.Group))
        {
            var g = new LessonGroupVm(group.Key, group.Max(l => l.GroupVersion));
            foreach (var l in group) g.Lessons.Add(BuildLessonVm(l));
            Groups.Add(g);
        }
        // Going through the property runs OnSelectedLessonChanged, which sets navigation state and
        // raises LessonContentChanged; the value is null when there are no groups or lessons.
        SelectedLesson = Groups.FirstOrDefault()?.Lessons.FirstOrDefault();
        // Runs after the tree is built, because totals come from the IsComplete flags copied in
        // while building it.
        RecomputeProgress();
        // Fire-and-forget; failures are swallowed inside LoadCertificatesAsync.
        _ = LoadCertificatesAsync();
    }

    public ObservableCollection<LessonGroupVm> Groups { get; } = new();
    public ObservableCollection<EarnedCertificate> EarnedCertificates { get; } = new();

    [ObservableProperty] private LessonVm? _selectedLesson;
    [ObservableProperty] private string _progressText = "";
    [ObservableProperty] private double _progressFraction;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _assistantStatus = "Import a character folder to enable the desktop assistant.";
    [ObservableProperty] private string _certNameInput = "";

    /// <summary>
    /// Ids of completed lessons; in this class it is only ever added to, by MarkComplete.
    /// </summary>
    private HashSet<string> _completed;
    [ObservableProperty] private bool _canGoPrevious;
    [ObservableProperty] private bool _canGoNext;
    [ObservableProperty] private string _lessonPositionText = "";
    /// <summary>
    /// Remembers which lesson carries IsSelected, so the flag can be cleared before it is moved to
    /// the new selection.
    /// </summary>
    private LessonVm? _previouslySelected;

    public bool HasSelection => SelectedLesson is not null;
    /// <summary>
    /// Computed from the service, so it is raised by hand after selection, run and undo.
    /// </summary>
    public bool CanUndo => _interactions.CanUndo;

    public event EventHandler? LessonContentChanged;

    /// <summary>
    /// Recursive; each node's completion flag is copied from the set once, at build time.
    /// </summary>
    private LessonVm BuildLessonVm(Lesson model)
    {
        var vm = new LessonVm(model) { IsComplete = _completed.Contains(model.Id) };
        foreach (var child in model.Children) vm.Children.Add(BuildLessonVm(child));
        return vm;
    }

    /// <summary>Depth-first flattening of group → lesson → child tree.</summary>
    private static IEnumerable<LessonVm> Flatten(IEnumerable<LessonVm> nodes)
    {
        // Pre-order: a lesson precedes its children, so A with children A1 and A2, followed by B,
        // gives A, A1, A2, B.
        foreach (var n in nodes)
        {
            yield return n;
            foreach (var c in Flatten(n.Children)) yield return c;
        }
    }

    /// <summary>
    /// Rebuilt on every call, so indexes always match the current tree.
    /// </summary>
    private List<LessonVm> AllLessons() => Flatten(Groups.SelectMany(g => g.Lessons)).ToList();

    private void UpdateNavState()
    {
        var all = AllLessons();
        // -1 when nothing is selected or the lesson is not in the tree, which disables both
        // directions.
        var index = SelectedLesson is null ? -1 : all.IndexOf(SelectedLesson);
        CanGoPrevious = index > 0;
        // With 5 lessons and index 4, CanGoNext is false and the text reads "Lesson 5 of 5".
        CanGoNext = index >= 0 && index < all.Count - 1;
        LessonPositionText = index < 0 ? "" : $"Lesson {index + 1} of {all.Count}";
    }

    [RelayCommand]
    private void SelectLesson(LessonVm? lesson) => SelectedLesson = lesson;

    [RelayCommand]
    private void SelectPreviousLesson()
    {
        var all = AllLessons();
        var index = SelectedLesson is null ? -1 : all.IndexOf(SelectedLesson);
        // Same bound as CanGoPrevious, so the command does nothing on the first lesson.
        if (index > 0) SelectedLesson = all[index - 1];
    }

    [RelayCommand]
    private void SelectNextLesson()
    {
        var all = AllLessons();
        var index = SelectedLesson is null ? -1 : all.IndexOf(SelectedLesson);
        // Same bound as CanGoNext, so the command does nothing on the last lesson or with no
        // selection.
        if (index >= 0 && index < all.Count - 1) SelectedLesson = all[index + 1];
    }

    partial void OnSelectedLessonChanged(LessonVm? value)
    {
        // Resets the interaction snapshot first, so the CanUndo notification below reads the
        // service's state after the reset.
        _interactions.ResetSnapshot();
        if (_previouslySelected is not null) _previouslySelected.IsSelected = false;
        if (value is not null) value.IsSelected = true;
        _previouslySelected = value;
        UpdateNavState();
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(CanUndo));
        // Raised last, after selection flags, navigation and notifications are all updated.
        LessonContentChanged?.Invoke(this, EventArgs.Empty);
    }

    partial void OnCertNameInputChanged(string value)
    {
        // Fire-and-forget save of each edit, with null stored as an empty string; does nothing
        // without a settings store.
        _ = _settings?.SetAsync(_options.CertificateNameSettingsKey, value ?? "");
    }

    public AssistantImportResult ImportAssistantFolder(string path)
    {
        // A missing controller yields a failed result instead of throwing.
        var result = _assistant?.Store.ImportFolder(path) ?? new AssistantImportResult(false, "Assistant service is unavailable.");
        AssistantStatus = result.Message;
        // Availability comes from controller state, so the derived properties are re-raised after
        // every import.
        NotifyAssistantAvailabilityChanged();
        return result;
    }

    public AssistantImportResult ImportAssistantFile(string path)
    {
        var result = _assistant?.Store.ImportFile(path) ?? new AssistantImportResult(false, "Assistant service is unavailable.");
        AssistantStatus = result.Message;
        NotifyAssistantAvailabilityChanged();
        return result;
    }

    /// <summary>True once the shared AI Suite character folder has at least one
    /// valid animated character — there's nothing to start until then.</summary>
    public bool CanStartAssistant => _assistant?.HasRenderableCharacters ?? false;

    /// <summary>Label for the assistant's primary on-screen action, driven by
    /// what's actually available right now: set up characters first if there
    /// are none, otherwise offer starting the assistant.</summary>
    public string AssistantPrimaryActionLabel => CanStartAssistant ? "Start assistant" : "Set up assistant";

    /// <summary>
    /// Both properties are computed rather than observable, so this must run after anything that
    /// can change the character store.
    /// </summary>
    private void NotifyAssistantAvailabilityChanged()
    {
        OnPropertyChanged(nameof(CanStartAssistant));
        OnPropertyChanged(nameof(AssistantPrimaryActionLabel));
    }

    // ----- embedded Clippy.js character setup (shown inside the Assistant section) -----

    public bool CanSetUpCharacters => _assistant is not null && !SetupRunning;
    public string CharacterSourceUrl => "https://github.com/clippyjs/clippy.js";

    [ObservableProperty] private bool _setupRunning;
    [ObservableProperty] private double _setupProgress;
    [ObservableProperty] private string _setupStatus = "";
    [ObservableProperty] private bool _setupCompleted;
    public ObservableCollection<string> InstalledCharacters { get; } = new();
    [ObservableProperty] private string _publishStatus = "";

    partial void OnSetupRunningChanged(bool value)
    {
        // The command's CanExecute is re-queried as well, so the setup button disables while a run
        // is active and enables again afterwards.
        OnPropertyChanged(nameof(CanSetUpCharacters));
        SetUpCharactersCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Installs the Clippy.js characters into the shared on-disk
    /// assistant store, reporting progress, and shows what was installed.</summary>
    [RelayCommand(CanExecute = nameof(CanSetUpCharacters))]
    private async Task SetUpCharactersAsync()
    {
        if (_assistant is null) { SetupStatus = "Assistant service is unavailable."; return; }

        // Clears the previous run's flags, progress and list before starting.
        SetupRunning = true;
        SetupCompleted = false;
        SetupProgress = 0;
        InstalledCharacters.Clear();
        SetupStatus = "Starting…";

        try
        {
            var setup = new AssistantCharacterSetup(_assistant.Store);
            // Progress<T> captures the current synchronization context, so reports raised during
            // the install update these bound properties on that context. They are posted, so one
            // can arrive after the run has set its final status; once the run has ended it is ignored.
            var progress = new Progress<AssistantSetupProgress>(p =>
            {
                if (!SetupRunning) return;
                SetupProgress = p.Fraction;
                SetupStatus = p.Message;
            });

            var installed = await setup.InstallFromClippyJsAsync(progress);
            // Names are listed sorted case-insensitively.
            foreach (var name in installed.Select(c => c.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
                InstalledCharacters.Add(name);

            // Set even when nothing was installed; the message below tells the two cases apart.
            SetupCompleted = true;
            SetupStatus = installed.Count > 0
                ? $"Installed {installed.Count} character(s) into your shared AI Suite folder. You can now start the assistant."
                : "No characters were installed.";
            // Copies the final message to the assistant status line as well.
            AssistantStatus = SetupStatus;
            NotifyAssistantAvailabilityChanged();
        }
        catch (Exception ex)
        {
            // On failure SetupCompleted stays false, the list stays empty and AssistantStatus is
            // left unchanged.
            SetupStatus = "Setup failed: " + ex.Message;
        }
        finally
        {
            // In finally, so the setup command is re-enabled after failure too, and any progress
            // report arriving later is dropped.
            SetupRunning = false;
        }
    }

    // ----- desktop assistant (Clippy.js character set) -----

    /// <summary>Whether the desktop assistant is shown in this shell; always
    /// false here.</summary>
    public bool ShowDesktopAssistant => false;

    /// <summary>Removes all imported assistant characters from the shared on-disk
    /// store and resets the assistant button to its pre-setup state (back to
    /// "Set up assistant").</summary>
    [RelayCommand]
    private void ClearCharacters()
    {
        if (_assistant is null) { AssistantStatus = "Assistant service is unavailable."; return; }
        // Returns how many characters were removed.
        var removed = _assistant.Store.ClearAll();

        // Reset whether or not anything was removed.
        SetupCompleted = false;
        InstalledCharacters.Clear();
        AssistantStatus = removed > 0
            ? $"Cleared {removed} character(s) — the assistant button is back to 'Set up assistant'."
            : "No characters to clear.";
        NotifyAssistantAvailabilityChanged();
    }

    /// <summary>Runs the guided tour of the course through the shared
    /// AssistantController.</summary>
    [RelayCommand]
    private async Task StartAssistantAsync()
    {
        if (_assistant is null) { AssistantStatus = "Assistant service is unavailable."; return; }
        try
        {
            // The tour receives this view model so it can use the internal Assistant members
            // below.
            await _assistant.ShowAsync(new TrainingAssistantTour(this));
            AssistantStatus = "Assistant started — use Next/Back to step through, click a section's buttons to have it point things out, and drag the character to move it.";
        }
        catch (Exception ex)
        {
            AssistantStatus = ex.Message;
        }
    }

    private void UpdateAssistantStatus()
    {
        // Counts only characters whose CanRender is true, so 3 characters with 2 renderable give
        // "2 animated character(s) available."
        if (_assistant?.HasRenderableCharacters == true)
            AssistantStatus = $"{_assistant.Store.Characters.Count(c => c.CanRender)} animated character(s) available.";
    }

    /// <summary>
    /// Hooks for the tour; lessons come in the same depth-first order as navigation.
    /// </summary>
    internal IReadOnlyList<LessonVm> AssistantLessons() => AllLessons();
    internal void AssistantSelectLesson(LessonVm lesson) => SelectedLesson = lesson;
    /// <summary>
    /// Exceptions propagate to the caller, and CanUndo is not raised here.
    /// </summary>
    internal Task AssistantRunInteractionAsync(LessonInteraction interaction) => _interactions.ExecuteAsync(interaction);

    [RelayCommand]
    private async Task RunInteractionAsync(LessonInteraction? interaction)
    {
        // The binding may pass null.
        if (interaction is null) return;
        try { await _interactions.ExecuteAsync(interaction); }
        catch (Exception ex) { Status = "Couldn't run step: " + ex.Message; }
        // Raised after both success and failure.
        OnPropertyChanged(nameof(CanUndo));
    }

    [RelayCommand]
    private async Task UndoAsync()
    {
        await _interactions.UndoAsync();
        // Re-raised after the undo completes so the button state follows the service.
        OnPropertyChanged(nameof(CanUndo));
    }

    [RelayCommand]
    private async Task MarkCompleteAsync()
    {
        if (SelectedLesson is null) return;
        // Updates the view model, the set and the stored list, then the totals. Without a settings
        // store completion lasts only for the session.
        SelectedLesson.IsComplete = true;
        _completed.Add(SelectedLesson.Model.Id);
        if (_settings is not null)
            await _settings.SetAsync(_options.ProgressSettingsKey, _completed.ToList());
        RecomputeProgress();
    }

    // ----- Registration / certificates -----

    public bool RegistrationAvailable => _registration is not null;

    /// <summary>The approved published name if there is one, otherwise the
    /// manually entered name.</summary>
    private string EffectiveCertName()
    {
        var published = _registration?.DisplayNameStatus;
        // Only an "approved" status with a non-blank name overrides the typed name; pending,
        // rejected or missing status falls back to it.
        if (published is null || published.Status != "approved" || string.IsNullOrWhiteSpace(published.RequestedName))
            return CertNameInput;
        return published.RequestedName;
    }

    [RelayCommand]
    private async Task RequestPublishNameAsync()
    {
        if (_registration is null) { Status = "Registration isn't configured on this build."; return; }

        // Trimmed before the length check, so "  Al " becomes "Al" (2 characters) and is refused
        // locally.
        var name = (CertNameInput ?? "").Trim();
        if (name.Length < 3) { Status = "Enter the name (3+ characters) you'd like published."; return; }

        var token = _registration.CurrentToken;
        // Without a confirmed email this opens registration and stops; the user has to run the
        // command again afterwards.
        if (token is null || !token.EmailConfirmed)
        {
            Status = "Register (free) before requesting a published name — opening registration…";
            await RegisterAsync();
            return;
        }

        var result = await _registration.RequestDisplayNameAsync(name);
        if (!result.Ok)
        {
            // Status shows the raw code while PublishStatus gets friendly text; unknown codes give
            // empty text.
            Status = "Couldn't submit name (" + result.ErrorCode + ").";
            PublishStatus = ErrorToText(result.ErrorCode);
            return;
        }

        Status = "Name submitted for review.";
        // Refreshes so the new request shows as pending.
        await RefreshPublishStatusAsync();
    }

    private async Task RefreshPublishStatusAsync()
    {
        if (_registration is null) return;
        try
        {
            var status = await _registration.RefreshDisplayNameStatusAsync();
            // The update is marshalled to the UI thread because the bound property may otherwise
            // be set off it; any failure leaves the previous text.
            await Dispatcher.UIThread.InvokeAsync(() => PublishStatus = FormatPublishStatus(status));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Null or unknown status gives empty text. A rejection with note "X" ends with ": X.", and one
    /// without a note ends with "not approved.".
    /// </summary>
    private static string FormatPublishStatus(DisplayNameStatus? s) => s?.Status switch
    {
        "pending" => "“" + s.RequestedName + "” — pending review.",
        "approved" => "“" + s.RequestedName + "” — approved ✓ (printed on your certificates).",
        "rejected" => $"“{s.RequestedName}” — not approved{(string.IsNullOrWhiteSpace(s.DecisionNote) ? "" : ": " + s.DecisionNote)}.",
        _ => "",
    };

    /// <summary>
    /// "reserved-word" and "rejected-word" share one message; any other code, including null, gives
    /// empty text.
    /// </summary>
    private static string ErrorToText(string? code) => code switch
    {
        "too-short" => "Name is too short (3+ characters).",
        "too-long" => "Name is too long (max 100).",
        "invalid-characters" => "Use letters, numbers, spaces, . _ - only.",
        "reserved-word" or "rejected-word" => "That name isn't allowed — please pick another.",
        "already-active" => "You already have a name request on file.",
        _ => "",
    };

    /// <summary>Claims the certificate for a fully completed lesson group,
    /// adds it to the earned list and offers to save it.</summary>
    [RelayCommand]
    private async Task EarnCertificateAsync(LessonGroupVm? group)
    {
        if (group is null) return;
        // IsComplete is maintained by RecomputeProgress and covers nested lessons.
        if (!group.IsComplete) { Status = "Complete every lesson in this group first."; return; }
        if (_registration is null) { Status = "Registration isn't configured on this build."; return; }

        var token = _registration.CurrentToken;
        if (token is null || !token.EmailConfirmed)
        {
            Status = "Register (free) to earn a certificate — opening registration…";
            await RegisterAsync();
            return;
        }

        // The group name is sent as the group identifier and the certificate title as the title.
        var claim = await _registration.ClaimCertificateAsync(group.Name, group.CertificateTitle);
        if (!claim.Ok || claim.CertificateId is null)
        {
            Status = "Couldn't issue certificate (" + claim.Error + ").";
            return;
        }

        // Falls back to the current UTC time when the server returns no issue time.
        var cert = new EarnedCertificate(group.Name, group.CertificateTitle, claim.CertificateId,
            claim.IssuedUtc ?? DateTimeOffset.UtcNow);
        // Deduplicated by group id, case-insensitive, so claiming again adds no second entry but
        // still offers the new certificate for saving.
        if (!EarnedCertificates.Any(c => string.Equals(c.GroupId, cert.GroupId, StringComparison.OrdinalIgnoreCase)))
            EarnedCertificates.Add(cert);

        // The save dialog opens right after a successful claim.
        await SaveCertificateImageAsync(cert);
    }

    /// <summary>Free registration: open the web register page in the browser.</summary>
    [RelayCommand]
    private async Task RegisterAsync()
    {
        if (_registration is null || _openUrl is null) { Status = "Registration unavailable."; return; }
        try
        {
            // Bootstrapping and URL building are both inside the try, so either failure becomes a
            // status message.
            await _registration.BootstrapIfNeededAsync();
            var url = await _registration.BuildRegisterUrlAsync(Core.Licensing.LicenseTier.Free);
            _openUrl(url);
            Status = "Opened registration in your browser. Confirm your email there, then return and try again.";
        }
        catch (Exception ex)
        {
            Status = "Couldn't open registration: " + ex.Message;
        }
    }

    /// <summary>Saves a certificate the student has already earned as a PNG
    /// image, rendered with the approved published name (or the manually
    /// entered one).</summary>
    [RelayCommand]
    private Task SaveCertificateAsync(EarnedCertificate? cert) => cert is not null ? SaveCertificateImageAsync(cert) : Task.CompletedTask;

    private async Task SaveCertificateImageAsync(EarnedCertificate cert)
    {
        // Needs the classic desktop lifetime's main window; otherwise there is no top level and
        // nothing is saved.
        var topLevel = TopLevel.GetTopLevel(MainWindow());
        if (topLevel is null) { Status = "No window for the save dialog."; return; }

        byte[] png;
        try
        {
            // Rendered before the picker opens, so a render failure is reported before any file is
            // chosen.
            png = CertificateRenderer.RenderPng(_options.Branding, EffectiveCertName(), cert.GroupTitle, cert.IssuedUtc, cert.CertificateId);
        }
        catch (Exception ex)
        {
            Status = "Couldn't render certificate: " + ex.Message;
            return;
        }

        // A group title "Intro Tools" gives the suggested name "certificate-intro-tools.png".
        var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save certificate",
            SuggestedFileName = "certificate-" + Slug(cert.GroupTitle) + ".png",
            FileTypeChoices = new[] { new FilePickerFileType("PNG image") { Patterns = new[] { "*.png" } } },
        });
        // Cancelling the picker returns null and ends silently, with Status unchanged.
        if (file is null) return;

        try
        {
            // The stream is disposed once the write finishes, including when it fails.
            await using var stream = await file.OpenWriteAsync();
            await stream.WriteAsync(png);
            Status = "Certificate saved to " + file.Name + ".";
        }
        catch (Exception ex)
        {
            Status = "Save failed: " + ex.Message;
        }
    }

    private async Task LoadCertificatesAsync()
    {
        if (_registration is null) return;
        try
        {
            // Replaces the list wholesale on the UI thread; on failure the list is left as it was.
            var certs = await _registration.ListCertificatesAsync();
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                EarnedCertificates.Clear();
                foreach (var c in certs) EarnedCertificates.Add(c);
            });
        }
        catch
        {
        }
        // Runs whether or not listing succeeded, so the publish status is still refreshed.
        await RefreshPublishStatusAsync();
    }

    private static string Slug(string? s)
    {
        // Every character that is not a letter or digit becomes '-', so "C# Basics!" gives
        // "c--basics-" and then "c--basics" after the trim.
        var slug = new string((s ?? "").Trim().ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray());
        // Null, empty or whitespace-only input gives "course".
        return string.IsNullOrWhiteSpace(slug) ? "course" : slug.Trim('-');
    }

    private void RecomputeProgress()
    {
        var all = AllLessons();
        var done = all.Count(l => l.IsComplete);
        // 3 of 8 done gives 0.375; an empty course gives 0 instead of dividing by zero.
        ProgressFraction = all.Count == 0 ? 0 : (double)done / all.Count;
        ProgressText = $"{done} / {all.Count} lessons complete";
        foreach (var group in Groups)
        {
            var lessons = Flatten(group.Lessons).ToList();
            // Nested lessons count too, and a group with no lessons is never complete.
            group.IsComplete = lessons.Count > 0 && lessons.All(l => l.IsComplete);
        }
    }

    /// <summary>
    /// Null outside a classic desktop lifetime or before a main window exists.
    /// </summary>
    private static Window? MainWindow() =>
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
}
