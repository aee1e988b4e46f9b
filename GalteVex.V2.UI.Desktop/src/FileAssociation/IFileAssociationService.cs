/*
 * Contract for reading a request's file-association state and registering it asynchronously, plus
 * a support flag.
 */
namespace GalteVex.V2.UI.Desktop.FileAssociation;

public interface IFileAssociationService
{
    bool IsSupported { get; }
    FileAssociationState GetState(FileAssociationRequest request);
    Task RegisterAndPromptAsync(FileAssociationRequest request);
}
