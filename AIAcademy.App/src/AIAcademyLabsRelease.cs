/*
 * Declares the Labs release constants and the options object that the composition passes to the
 * Labs registration.
 */
using GalteVex.V2.Labs;

namespace AIAcademy.App;

/// <summary>
/// The single host-side Labs release declaration for this direct-download
/// build.
/// </summary>
public static class AIAcademyLabsRelease
{
    /// <summary>
    /// Also part of mission settings keys and issue tags, so changing it leaves earlier saved
    /// mission marks unread.
    /// </summary>
    public const string BuildId = "0.1.0-labs.5";
    public const string TermsVersion = "2026-08-16-usage-v1";
    public const string AppPageUrl = "https://labs-host.example/labs/ai-academy.htm";

    public static LabsReleaseOptions Options { get; } = new(
            "ai-academy", "AI Academy",
            "0.1.0-labs.5",
            new DateTimeOffset(2026, 8, 16, 0, 0, 0, TimeSpan.Zero),
            new DateTimeOffset(2026, 11, 16, 0, 0, 0, TimeSpan.Zero),
            new Uri("https://labs-time.example/api/labs/time")) { TermsVersion = TermsVersion, VerificationTimeout = TimeSpan.FromSeconds(8) };
}
