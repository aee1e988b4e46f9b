/*
 * Presents the Academy to the suite host as one feature module. It has a fixed id and order, no
 * free policy, Academy localization strings, a single menu page and no settings sections. The
 * page's factory builds its view from the service container on demand.
 */
using System.Collections.Generic;
using System.Resources;
using GalteVex.V2.Academy.UI.Desktop.Resources;
using GalteVex.V2.Academy.UI.Desktop.Views;
using GalteVex.V2.Academy.UI.Desktop.ViewModels;
using GalteVex.V2.Features;
using Microsoft.Extensions.DependencyInjection;

namespace GalteVex.V2.Academy.UI.Desktop;

/// <summary>
/// The Academy surface as a suite feature module, contributed to the host.
/// </summary>
public sealed class AcademyFeatureModule : IFeatureModule
{
    public string Id => "academy";
    public int Order => 1;
    public FeatureFreePolicy? FreePolicy => null;

    public ResourceManager Localization => AcademyStrings.ResourceManager;

    public IReadOnlyList<FeaturePageDescriptor> Pages { get; } =
    [
        new FeaturePageDescriptor(
            Id: "academy",
            DisplayName: "Academy",
            LocalizationKey: "Menu.Academy",
            IconKind: "SchoolOutline",
            Index: 1,
            HideFromMenu: false,
            ViewFactory: sp =>
            {
                // Each call resolves the view and sets the Academy view model as its DataContext.
                // With the registrations in AddAcademyFeature, each call yields a new transient
                // view bound to one shared singleton view model.
                var view = sp.GetRequiredService<AcademyView>();
                view.DataContext = sp.GetRequiredService<AcademyViewModel>();
                return view;
            },
            SubtitleLocalizationKey: "Academy.AppSubtitle"),
    ];

    public IReadOnlyList<FeatureSettingsSection> SettingsSections { get; } =
        System.Array.Empty<FeatureSettingsSection>();
}
