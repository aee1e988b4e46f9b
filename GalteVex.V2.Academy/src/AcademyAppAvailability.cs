namespace GalteVex.V2.Academy
{
    /// <summary>What the Go action should do with a user's app availability state.</summary>
    /// <param name="ContentAppId">The user-facing app identity (same as AcademyAppInfo.ContentAppId).</param>
    /// <param name="DisplayName">User-visible app name.</param>
    /// <param name="State">Artifact Management availability state for this user/tenant.</param>
    /// <param name="StoreUrl">Store or installation URL when not installed, or null.</param>
    public sealed record AcademyAppAvailability(
        string ContentAppId,
        string DisplayName,
        AcademyAppState State,
        string? StoreUrl)
    {
        /// <summary>
        /// At most one of these four flags is true, since each compares the same single State
        /// value.
        /// </summary>
        public bool IsInstalled => State == AcademyAppState.Installed;
        public bool IsNotInstalled => State == AcademyAppState.NotInstalled;
        /// <summary>
        /// Reports the NotPublished state under its user-facing "coming soon" name; there is no
        /// separate ComingSoon state.
        /// </summary>
        public bool IsComingSoon => State == AcademyAppState.NotPublished;
        public bool IsUnknown => State == AcademyAppState.Unknown;
    }
}
