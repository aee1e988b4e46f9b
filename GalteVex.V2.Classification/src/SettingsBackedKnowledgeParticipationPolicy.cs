using GalteVex.V2.Core.Settings;

namespace GalteVex.V2.Classification;

/// <summary>
/// Production <see cref="IKnowledgeParticipationPolicy"/>: explicit per-app toggles read from
/// <see cref="IAppSettingsStore"/> (key conventions below), falling back to
/// <see cref="DefaultKnowledgeParticipationPolicy"/> when an app has no valid toggle.
/// </summary>
public sealed class SettingsBackedKnowledgeParticipationPolicy : IKnowledgeParticipationPolicy
{
    /// <summary>Settings key = <see cref="KeyPrefix"/> + appFolderName, value "true"/"false".</summary>
    public const string KeyPrefix = "knowledge.participate.";

    /// <summary>Per-app opt-in: <see cref="FullExposureKeyPrefix"/> + appFolderName, "true" → that
    /// participating app's items share <see cref="CrossAppExposure.Full"/> instead of the per-item
    /// exposure from <see cref="KnowledgeExposure.ForParticipatingItem"/>.</summary>
    public const string FullExposureKeyPrefix = "knowledge.fullexposure.";

    public SettingsBackedKnowledgeParticipationPolicy(
        IAppSettingsStore settings,
        IEnumerable<string>? defaultExcluded = null)
    {
        _settings = settings;
        _defaults = new DefaultKnowledgeParticipationPolicy(defaultExcluded);
    }

    private readonly IAppSettingsStore _settings;
    private readonly DefaultKnowledgeParticipationPolicy _defaults;

    public bool MayShareCrossApp(string appFolder)
    {
        // A missing key or a value that is not "true"/"false" falls through to the default policy,
        // so an explicit "false" can exclude an app the defaults allow and "true" can include an
        // excluded one.
        var raw = _settings.Get<string>(KeyPrefix + appFolder, null);
        return bool.TryParse(raw, out var result) ? result : _defaults.MayShareCrossApp(appFolder);
    }

    public CrossAppExposure ClassifyItem(string appFolder, DocumentClassification classification)
    {
        if (!MayShareCrossApp(appFolder))
            return CrossAppExposure.None;
        // Per-app "full" opt-in (FullExposureKeyPrefix). Checked AFTER the participate gate above
        // (a non-participating app still cannot share regardless).
        var raw = _settings.Get<string>(FullExposureKeyPrefix + appFolder, null);
        // Only a value that parses as true turns on full exposure; a missing, "false" or malformed
        // value keeps the per-item table.
        var full = bool.TryParse(raw, out var useFull) && useFull;
        if (full)
            return CrossAppExposure.Full;
        // Without the full opt-in, regulated items stay None and personal ones LabelsOnly.
        return KnowledgeExposure.ForParticipatingItem(classification);
    }
}
