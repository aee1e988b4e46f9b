/*
 * Holds two read-only lists, one of model keys and one of language codes, together as a single
 * immutable value.
 */
using System.Collections.Generic;
using GalteVex.V2.Core.Engine;

namespace GalteVex.V2.Features;

public sealed record FeatureFreePolicy(
    IReadOnlyList<ModelKey> FreeModels,
    IReadOnlyList<string> FreeLanguageCodes);
