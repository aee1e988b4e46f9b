using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GalteVex.V2.UI.Desktop.FileAssociation;

/// <summary>
/// Per-app "pick me as the default for these file types" toggle. Wraps
/// <see cref="IFileAssociationService"/> for one <see cref="FileAssociationRequest"/>.
/// </summary>
public sealed partial class FileAssociationViewModel : ObservableObject
{
    private readonly IFileAssociationService _service;
    private readonly FileAssociationRequest _request;

    [ObservableProperty] private bool _supported;
    [ObservableProperty] private bool _isDefault;

    public FileAssociationViewModel(IFileAssociationService service, FileAssociationRequest request)
    {
        _service = service;
        _request = request;
        // IsDefault stays false until Refresh is first called; the constructor does not read
        // registry state.
        Supported = service.IsSupported;
    }

    /// <summary>"docx, xlsx, pptx" style label for the heading/status text.</summary>
    public string ExtensionsLabel => string.Join(", ", _request.Extensions);

    /// <summary>Re-read live state (e.g. after the user returns from Settings).</summary>
    public void Refresh()
    {
        // Refresh re-reads both values, so the toggle stays correct if support or ownership
        // changed while the user was in Settings.
        Supported = _service.IsSupported;
        IsDefault = _service.GetState(_request).IsDefault;
    }

    [RelayCommand]
    private async Task MakeDefault()
    {
        // This returns once Settings has been launched, not once the user has chosen, so the
        // Refresh that follows may still see the old default.
        await _service.RegisterAndPromptAsync(_request);
        Refresh();
    }
}
