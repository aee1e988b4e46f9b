using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalteVex.V2.Training;

/// <summary>A version section — "General AI (v2)" — holding its recorded lessons.</summary>
public sealed partial class LessonGroupVm : ObservableObject
{
    public LessonGroupVm(string name, int version = 1)
    {
        Name = name;
        // Non-versioned groups present as v1 (the default).
        Version = version < 1 ? 1 : version;
    }

    public string Name { get; }
    /// <summary>
    /// Always at least 1 after the constructor clamp, so 0 or -2 show no suffix, while 3 gives
    /// "General AI (v3)".
    /// </summary>
    public int Version { get; }

    /// <summary>The section heading the tree draws — just the name when version 1 (undecorated),
    /// "General AI (v2)" for later versions.</summary>
    public string CertificateTitle => Version > 1 ? $"{Name} (v{Version})" : Name;

    public ObservableCollection<LessonVm> Lessons { get; } = new();

    [ObservableProperty] private bool _isComplete;
}

/// <summary>A lesson in the sidebar. Kept as a thin VM (rather than reading the model directly
/// each paint) so <see cref="IsComplete"/> can flip in place when a lesson is marked done
/// without rebuilding the whole tree, and so row selection is a plain flag.</summary>
public sealed partial class LessonVm : ObservableObject
{
    public LessonVm(Lesson model) => Model = model;

    public Lesson Model { get; }

    /// <summary>Sub-lessons, one level deep.</summary>
    public ObservableCollection<LessonVm> Children { get; } = new();
    /// <summary>
    /// Evaluated on each read; changing Children raises no notification for this property.
    /// </summary>
    public bool HasChildren => Children.Count > 0;

    public string Title => Model.Title;
    public string Summary => Model.Summary;

    /// <summary>
    /// The toolkit generates IsComplete and IsSelected from these fields, raising PropertyChanged
    /// so a row updates in place.
    /// </summary>
    [ObservableProperty] private bool _isComplete;
    [ObservableProperty] private bool _isSelected;
}
