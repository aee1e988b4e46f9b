namespace GalteVex.V2.UI.Caching;

/// <summary>
/// Cache of the model picker's last catalog view, handed to the picker when the host registers one.
/// No implementation ships in this build.
/// </summary>
public interface IPickerSnapshotStore
{
}
