using Avalonia;
using GalteVex.V2.UI.Desktop.Dialogs;
using GalteVex.V2.UI.ViewModels;

namespace GalteVex.V2.UI.Dialogs;

public static class ModelPickerPresenter
{
    /// <summary>Shows the model picker for <paramref name="vm"/> as a settings section; completes when it closes.</summary>
    public static Task ShowAsync(Visual anchor, ModelPickerViewModel vm) =>
        SettingsSectionPresenter.ShowAsync(anchor, new ModelPickerView { DataContext = vm }, "Add a model");
}
