using System.Threading.Tasks;

namespace GalteVex.V2.UI.Desktop.FileAssociation;

/// <summary>
/// <see cref="IFileAssociationService"/> for platforms with no supported
/// file-association mechanism. Safe no-op — never throws — so callers stay
/// platform-agnostic.
/// </summary>
public sealed class NoopFileAssociationService : IFileAssociationService
{
    /// <summary>
    /// Reporting false makes the checklist offer no step and the toggle show itself as unsupported.
    /// </summary>
    public bool IsSupported => false;

    /// <summary>
    /// Returns a fresh all-false state for any request, including an empty one.
    /// </summary>
    public FileAssociationState GetState(FileAssociationRequest request) =>
        new(IsRegistered: false, IsDefault: false);

    public Task RegisterAndPromptAsync(FileAssociationRequest request) => Task.CompletedTask;
}
