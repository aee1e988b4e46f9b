using System.Collections.Generic;
using GalteVex.V2.Core.Engine;
using static GalteVex.V2.Core.Resources.ResourceKeys;

namespace GalteVex.V2.Features;

/// <summary>
/// Which models and language codes are free of charge.
/// </summary>
public sealed record FeatureFreePolicy(
    IReadOnlyList<ModelKey> FreeModels,
    IReadOnlyList<string> FreeLanguageCodes);
