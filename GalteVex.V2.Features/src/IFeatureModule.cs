using System.Collections.Generic;
using System.Resources;

namespace GalteVex.V2.Features;

/// <summary>
/// A feature contributed to the host: its pages, settings sections, free-tier policy and
/// string resources.
/// </summary>
public interface IFeatureModule
{
    string Id { get; }

    /// <summary>Lower values come first.</summary>
    int Order { get; }

    FeatureFreePolicy? FreePolicy { get; }

    ResourceManager? Localization { get; }

    IReadOnlyList<FeaturePageDescriptor> Pages { get; }

    IReadOnlyList<FeatureSettingsSection> SettingsSections { get; }
}
