namespace GalteVex.V2.Capabilities;

/// <summary>
/// Resolved route — carries the matching candidate's identity and a delegate that performs the
/// actual execution. This shape is kept deliberately simple; timeout and other concerns are NOT
/// encoded here.
/// </summary>
public sealed record CapabilityRouteMatch(
    string Kind,
    string ProviderAppId,
    string ProviderAppName,
    bool RequiresConfirmation,
    Func<CapabilityRequest, CancellationToken, IAsyncEnumerable<CapabilityChunk>> Invoke);

/// <summary>
/// Resolution outcome for a capability route. When <see cref="Match"/> is null the request cannot
/// be fulfilled — the caller must surface the hint (e.g. the app ID of an install the user can pull).
/// </summary>
public sealed record CapabilityResolution(
    CapabilityRouteMatch? Match,
    string InstallHintAppId)
{
    /// <summary>
    /// Availability depends only on Match. InstallHintAppId is never consulted here, so a
    /// resolution that carries a hint still counts as available whenever Match is set.
    /// </summary>
    public bool IsAvailable => Match is not null;
}
