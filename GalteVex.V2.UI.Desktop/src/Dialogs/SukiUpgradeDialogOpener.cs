/*
 * Implements IUpgradeDialogOpener by forwarding each request, with its owner window, to the
 * matching static UpgradeDialog method and returning that method's Task<bool> unchanged.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.UI.Dialogs;

namespace GalteVex.V2.UI.Desktop.Dialogs;

public sealed class SukiUpgradeDialogOpener : IUpgradeDialogOpener
{
    /// <summary>
    /// The locked model descriptor is passed through as is.
    /// </summary>
    public Task<bool> OpenAsync(Window owner, ModelDescriptor lockedModel)
        => UpgradeDialog.ShowAsync(owner, lockedModel);

    public Task<bool> OpenAsync(Window owner, string languageCode, string languageDisplayName)
        => UpgradeDialog.ShowForLanguageAsync(owner, languageDisplayName);

    public Task<bool> OpenForFeatureAsync(Window owner, string featureDescription)
        => UpgradeDialog.ShowForFeatureAsync(owner, featureDescription);
}
