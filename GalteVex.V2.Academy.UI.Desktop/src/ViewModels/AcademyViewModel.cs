/*
 * Backs the Academy page. Learner records are loaded from the progress store and one of them is
 * selected. Each change of selection recomputes all derived display state from two sources: the
 * curriculum's lessons served to that learner's age group, and the adaptive engine. Saving or
 * deleting a learner writes to the store and then reloads the whole list, as does a progress
 * report from the lesson player, so the page shows what the store returns. The learner form and
 * the delete confirmation are flags the view binds to, and with no learners at all the form is
 * opened.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteVex.V2.Academy.Adaptive;
using GalteVex.V2.Academy.Curriculum;
using GalteVex.V2.Academy.Progress;

namespace GalteVex.V2.Academy.UI.Desktop.ViewModels;

/// <summary>
/// The Academy page: learner profiles (add, edit, delete with a confirm, switch), the selected
/// learner's progress, recommendations, focus areas and courses, and the lesson player.
/// </summary>
public partial class AcademyViewModel : ObservableObject
{
    private readonly IAcademyProgressStore _store;
    private readonly ICurriculumProvider _curriculum;
    private readonly AdaptiveEngine _engine;

    public AcademyViewModel(IAcademyProgressStore store, ICurriculumProvider curriculum, AdaptiveEngine engine, LessonPlayerViewModel player)
    {
        _store = store;
        _curriculum = curriculum;
        _engine = engine;
        Player = player;
        // Closing the player only hides it. Progress shown on the page is refreshed through
        // ProgressChanged, not here.
        player.Closed += (_, _) => IsLessonOpen = false;
        // The saved progress is read back, so the page shows what the store holds.
        player.ProgressChanged += (_, _) => _ = LoadAsync(SelectedProfile?.Profile.Id);
        // The picker list is built once from the curriculum as it stands at construction, ordered
        // by each band's Order.
        AgeBands = curriculum.Current.Bands.OrderBy(b => b.Order).Select(b => new AgeBandOption(b)).ToList();
    }

    public LessonPlayerViewModel Player { get; }

    public ObservableCollection<LearnerProgress> Profiles { get; } = [];

    public IReadOnlyList<AgeBandOption> AgeBands { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasActiveProfile), nameof(HasSelectedProfile))]
    private LearnerProgress? _selectedProfile;

    public bool HasActiveProfile => SelectedProfile is not null;

    public bool HasSelectedProfile => SelectedProfile is not null;

    [ObservableProperty] private bool _isConfirmingDelete;
    [ObservableProperty] private bool _isEditingProfile;
    [ObservableProperty] private bool _isEditingExistingProfile;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveProfileCommand))]
    private string? _editProfileName;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveProfileCommand))]
    private AgeBandOption? _editProfileBand;

    /// <summary>The first learner must be created before anything else can be used.</summary>
    public bool CanCancelProfileEdit => Profiles.Count > 0;

    [ObservableProperty] private string? _progressSummary;
    [ObservableProperty] private string? _lastActivityText;
    [ObservableProperty] private double _progressPercent;
    [ObservableProperty] private string? _progressPercentText;
    [ObservableProperty] private bool _hasAnyProgress;
    [ObservableProperty] private bool _isAllLessonsDone;
    [ObservableProperty] private bool _showAdultGuidance;
    [ObservableProperty] private IReadOnlyList<AcademyLessonRow> _recommendedLessons = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFocusAreas))]
    private IReadOnlyList<string> _focusAreas = [];

    public bool HasFocusAreas => FocusAreas.Count > 0;

    [ObservableProperty] private IReadOnlyList<AcademyCourseRow> _courses = [];
    [ObservableProperty] private bool _isLessonOpen;

    partial void OnSelectedProfileChanged(LearnerProgress? value)
    {
        // A pending delete confirmation is dropped on a switch, so confirming cannot delete a
        // learner other than the one now shown.
        IsConfirmingDelete = false;
        Rebuild();
    }

    [RelayCommand]
    private Task RefreshAsync() => LoadAsync(SelectedProfile?.Profile.Id);

    [RelayCommand]
    private void AddProfile() => StartEditing(null);

    [RelayCommand]
    private void EditProfile()
    {
        // With no learner selected, the command does nothing.
        if (SelectedProfile is { } progress) StartEditing(progress);
    }

    [RelayCommand(CanExecute = nameof(CanSaveProfile))]
    private async Task SaveProfileAsync()
    {
        // The command runs only when CanSaveProfile holds, which backs both null-forgiving reads.
        // The name is trimmed, so "  Ana " is saved as "Ana".
        var name = EditProfileName!.Trim();
        var bandId = EditProfileBand!.Band.Id;
        // Editing modifies the selected learner object in place. A new learner gets a GUID in the
        // "N" format: 32 hex digits with no hyphens.
        var progress = IsEditingExistingProfile && SelectedProfile is { } existing
            ? existing
            : new LearnerProgress { Profile = new LearnerProfile(Guid.NewGuid().ToString("N"), name, bandId, DateTimeOffset.UtcNow) };
        // A band change keeps completed lessons: it only changes which lessons are served.
        progress.Profile = progress.Profile with { Name = name, BandId = bandId };
        // The store is written before the form closes. The reload then selects the saved id, so a
        // newly added learner becomes the selected one.
        await _store.SaveAsync(progress);
        IsEditingProfile = false;
        await LoadAsync(progress.Profile.Id);
    }

    private bool CanSaveProfile() => !string.IsNullOrWhiteSpace(EditProfileName) && EditProfileBand is not null;

    [RelayCommand]
    private void CancelProfileEdit() => IsEditingProfile = false;

    [RelayCommand]
    private void RequestDeleteProfile() => IsConfirmingDelete = SelectedProfile is not null;

    [RelayCommand]
    private async Task ConfirmDeleteProfileAsync()
    {
        if (SelectedProfile is { } progress) await _store.DeleteAsync(progress.Profile.Id);
        IsConfirmingDelete = false;
        // Passing null selects the learner with the newest activity. If the delete removed the
        // last learner, LoadAsync opens the add form.
        await LoadAsync(null);
    }

    [RelayCommand]
    private void CancelDeleteProfile() => IsConfirmingDelete = false;

    [RelayCommand]
    private async Task OpenLessonAsync(AcademyLessonRow? row)
    {
        if (row is null || SelectedProfile is not { } progress) return;
        // The player receives the whole served path, not just the chosen lesson, so it can move on
        // to the following lessons.
        var path = _curriculum.Current.ServedLessons(progress.Profile.BandId).ToList();
        var index = path.FindIndex(x => AcademyCurriculum.QualifiedLessonId(x.Course, x.Unit, x.Lesson) == row.QualifiedId);
        IsLessonOpen = true;
        // A lesson not found in the served path yields -1 from FindIndex. Math.Max turns that into
        // 0, so the player starts at the first lesson.
        await Player.OpenAsync(progress, path, Math.Max(0, index));
    }

    /// <summary>
    /// Reloads the learners and selects <paramref name="profileId"/>, else the learner with the
    /// newest activity (so a restart comes back to the same learner). With no learner yet, the
    /// form to add one opens.
    /// </summary>
    private async Task LoadAsync(string? profileId)
    {
        var all = await _store.GetAllAsync();
        // Clearing and refilling keeps the collection instance the view is bound to.
        Profiles.Clear();
        foreach (var progress in all) Profiles.Add(progress);
        // CanCancelProfileEdit is computed from Profiles.Count and is not a generated property, so
        // its change is raised by hand after the refill.
        OnPropertyChanged(nameof(CanCancelProfileEdit));
        // Fallback choice example: learner A was created Monday and has no activity, while B
        // finished a lesson Tuesday, so B is selected. A learner with no activity is ranked by
        // creation time.
        SelectedProfile = Profiles.FirstOrDefault(p => p.Profile.Id == profileId)
                          ?? Profiles.OrderByDescending(p => LastActivity(p) ?? p.Profile.CreatedUtc).FirstOrDefault();
        // This runs after selection, so with an empty store SelectedProfile is null and the add
        // form is shown.
        if (Profiles.Count == 0) StartEditing(null);
    }

    private void StartEditing(LearnerProgress? existing)
    {
        IsConfirmingDelete = false;
        IsEditingExistingProfile = existing is not null;
        EditProfileName = existing?.Profile.Name ?? string.Empty;
        // For a new learner the predicate compares band ids with null, so the picker normally
        // starts empty and Save stays disabled until a band is chosen.
        EditProfileBand = AgeBands.FirstOrDefault(b => b.Band.Id == existing?.Profile.BandId);
        IsEditingProfile = true;
    }

    /// <summary>
    /// The times are cast to nullable so that Max over a learner with no lessons and no quizzes
    /// returns null instead of throwing.
    /// </summary>
    private static DateTimeOffset? LastActivity(LearnerProgress progress) =>
        progress.CompletedLessons.Values.Concat(progress.QuizHistory.Select(q => q.CompletedUtc))
            .Select(t => (DateTimeOffset?)t).Max();

    /// <summary>Recomputes progress and the catalogue for the selected learner's age group.</summary>
    private void Rebuild()
    {
        var progress = SelectedProfile;
        var curriculum = _curriculum.Current;
        var bandId = progress?.Profile.BandId ?? string.Empty;
        // Row dereferences progress with the null-forgiving operator. Both of its callers run it
        // only after checking that progress is not null.
        AcademyLessonRow Row((AcademyCourse Course, AcademyUnit Unit, AcademyLessonRef Lesson) x) =>
            new(x.Course, x.Unit, x.Lesson, progress!.CompletedLessons.ContainsKey(AcademyCurriculum.QualifiedLessonId(x.Course, x.Unit, x.Lesson)));

        // With no learner there are no rows. Every count below is then zero, and the summary reads
        // "0 of 0 lessons finished".
        var rows = progress is null ? [] : curriculum.ServedLessons(bandId).Select(Row).ToList();
        var done = rows.Count(r => r.Completed);
        // Math.Round rounds halves to even. For example, 1 of 8 done is 12.5, shown as 12%, and 3
        // of 8 done is 37.5, shown as 38%.
        ProgressPercent = rows.Count == 0 ? 0 : Math.Round(100d * done / rows.Count);
        ProgressPercentText = $"{ProgressPercent:0}%";
        var left = AcademyDurations.DescribeLessons(bandId, rows.Count - done);
        // DescribeLessons can return null, in which case the "to go" part is left out.
        ProgressSummary = $"{done} of {rows.Count} lessons finished" + (left is null ? string.Empty : $" · {left} to go");
        LastActivityText = progress is not null && LastActivity(progress) is { } last ? $"Last activity: {last.ToLocalTime():d MMM yyyy, HH:mm}" : null;
        HasAnyProgress = done > 0;
        IsAllLessonsDone = rows.Count > 0 && done == rows.Count;
        // A band missing from the curriculum gives null here, which the == true comparison turns
        // into false.
        ShowAdultGuidance = progress is not null && curriculum.Band(bandId)?.AdultGuidance == true;
        RecommendedLessons = progress is null ? [] : _engine.Recommend(curriculum, progress).Select(Row).ToList();
        FocusAreas = progress is null ? [] : _engine.FocusAreas(progress.Mastery);
        // GroupBy keeps the order in which each course and unit first appears in the served list.
        // Each title comes from the group's first row. Remaining time is counted from the rows not
        // yet completed, per unit and per course.
        Courses = rows.GroupBy(r => r.Course.Id)
            .Select(c => new AcademyCourseRow(c.First().Course.Title, c.First().Course.Summary,
                c.GroupBy(r => r.Unit.Id)
                    .Select(u => new AcademyUnitRow(u.First().Unit.Title, u.ToList(), AcademyDurations.DescribeLessons(bandId, u.Count(r => !r.Completed))))
                    .ToList(),
                AcademyDurations.DescribeLessons(bandId, c.Count(r => !r.Completed))))
            .ToList();
    }
}
