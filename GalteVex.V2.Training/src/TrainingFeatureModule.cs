/*
 * Registers the training module with the host as one menu page, "help". The page's view is
 * resolved from the service provider and bound to a separately resolved TrainingViewModel.
 */
using GalteVex.V2.Features;
using GalteVex.V2.Training.Resources;
using GalteVex.V2.Training.Views;
using Microsoft.Extensions.DependencyInjection;

namespace GalteVex.V2.Training;

/// <summary>Plugin entry: the interactive Training &amp; Help centre — its own module,
/// independent of any concrete feature.</summary>
public sealed class TrainingFeatureModule : IFeatureModule
{
    public string Id => "training";
    public int Order => 1000;
    public FeatureFreePolicy? FreePolicy => null;
    public System.Resources.ResourceManager Localization => TrainingStrings.ResourceManager;

    public IReadOnlyList<FeaturePageDescriptor> Pages { get; } =
    [
        new FeaturePageDescriptor("help", "Help", "Menu.Help", "School",
            Index: 1, HideFromMenu: false,
            ViewFactory: sp =>
            {
                // The view and its view model are resolved separately, so the factory sets the
                // DataContext itself each time it builds the page.
                var view = sp.GetRequiredService<TrainingView>();
                view.DataContext = sp.GetRequiredService<TrainingViewModel>();
                return view;
            }),
    ];

    public IReadOnlyList<FeatureSettingsSection> SettingsSections { get; } = [];
}
