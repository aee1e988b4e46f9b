namespace GalteVex.V2.Classification;

/// <summary>
/// The shared exposure decision table, applied identically by every app through its own
/// <see cref="IKnowledgeParticipationPolicy"/>: precedence regulated value → None, personal/critical
/// sensitivity → LabelsOnly, anything else → Full.
/// </summary>
public static class KnowledgeExposure
{
    /// <summary>
    /// Exposure for an item of an app that is ALREADY known to participate. Participation itself is
    /// NOT modelled here because it is not a per-item attribute.
    /// </summary>
    public static CrossAppExposure ForParticipatingItem(DocumentClassification? classification)
    {
        // Without a classification nothing is known about the item: it is not exposed.
        if (classification is null)
            return CrossAppExposure.None;

        // A regulated value cannot be shared. A missing regulated aspect or "NONE" is not an assertion.
        if (classification["regulated"] is { Values: var values }
            && values.Any(v => !string.IsNullOrWhiteSpace(v)
                               && !string.Equals(v, "NONE", StringComparison.OrdinalIgnoreCase)))
            return CrossAppExposure.None;

        // An explicit PII/critical sensitivity assertion limits sharing to labels.
        var sensitivity = classification["sensitivity"]?.Values;
        // Every sensitivity value is checked, so a personal value listed second still restricts
        // the item.
        if (sensitivity is not null
            && sensitivity.Any(s => string.Equals(s, "Personal-Sensitive", StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(s, "Critical-Irreplaceable", StringComparison.OrdinalIgnoreCase)))
            return CrossAppExposure.LabelsOnly;

        // An item with neither a regulated assertion nor a restricted sensitivity, including one
        // with no aspects at all, is fully shared.
        return CrossAppExposure.Full;
    }
}
