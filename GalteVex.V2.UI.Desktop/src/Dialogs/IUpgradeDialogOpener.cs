using Avalonia.Controls;
using GalteVex.V2.Core.Engine;

namespace GalteVex.V2.UI.Dialogs;

/// <summary>Opens the upgrade prompt for something locked; each task is true when the user upgraded.</summary>
public interface IUpgradeDialogOpener
{
    Task<bool> OpenAsync(Window owner, ModelDescriptor lockedModel);

    Task<bool> OpenAsync(Window owner, string languageCode, string languageDisplayName);

    Task<bool> OpenForFeatureAsync(Window owner, string featureDescription);
}
