/*
 * Immutable records that describe feature pages and settings sections. Each one holds a factory
 * that takes an IServiceProvider and returns the view or card as a plain object, which is built
 * only when a caller invokes it.
 */
using System;
using System.Collections.Generic;
using GalteVex.V2.Core.Diagnostics;
using GalteVex.V2.Core.Policy;
using GalteVex.V2.Core.Speech;
using GalteVex.V2.Core.Telemetry;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Settings;

namespace GalteVex.V2.Features;

/// <summary>
/// The optional subtitle key defaults to null, and OpensInSidePanel and SupportsTiling default to
/// false.
/// </summary>
public sealed record FeaturePageDescriptor(
    string Id,
    string DisplayName,
    string LocalizationKey,
    string IconKind,
    int Index,
    bool HideFromMenu,
    Func<IServiceProvider, object> ViewFactory,
    string? SubtitleLocalizationKey = null,
    bool OpensInSidePanel = false,
    bool SupportsTiling = false);

/// <summary>
/// AppUseElements defaults to null, so a section with no elements holds null rather than an empty
/// list.
/// </summary>
public sealed record FeatureSettingsSection(
    string Id,
    int Order,
    Func<IServiceProvider, object> CardFactory,
    IReadOnlyList<FeatureAppUseElement>? AppUseElements = null);

/// <summary>
/// One app-use element key a feature's settings card
/// is bound to, recorded on its <see cref="FeatureSettingsSection"/>.
/// </summary>
public sealed record FeatureAppUseElement(string Key, string ControlName);
