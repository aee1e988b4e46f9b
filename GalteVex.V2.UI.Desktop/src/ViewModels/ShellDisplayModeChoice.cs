using CommunityToolkit.Mvvm.ComponentModel;

namespace GalteVex.V2.UI.Desktop.ViewModels;

public sealed partial class ShellDisplayModeChoice : ObservableObject
{
    /// <summary>
    /// Both must be given at creation and cannot change afterwards, unlike IsCurrent.
    /// </summary>
    public required string Id { get; init; }
    public required string Label { get; init; }

    // Marks the currently chosen display mode, so exactly one choice shows as
    // current.
    [ObservableProperty]
    private bool _isCurrent;
}
