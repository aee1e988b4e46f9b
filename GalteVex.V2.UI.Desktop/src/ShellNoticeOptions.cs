using System;

namespace GalteVex.V2.UI.Desktop;

/// <summary>Desktop-only notice content.</summary>
public sealed class ShellNoticeOptions
{
    /// <summary>
    /// Empty by default rather than null, so the text can be read without a null check.
    /// </summary>
    public string Message { get; init; } = string.Empty;
    public string? ActionText { get; init; }
    public string? ActionUrl { get; init; }
    /// <summary>
    /// Every notice that keeps this default shares one dismissal flag; dismissing one hides all of
    /// them.
    /// </summary>
    public string DismissKey { get; init; } = "shell.notice.dismissed";

    /// <summary>Per-notice hide-after-date. After this UTC instant, the shell
    /// won't show the notice even if the user hasn't dismissed it. Default
    /// null = honor only the user dismissal flag (no time cap).</summary>
    public DateTimeOffset? HideAfterUtc { get; init; }
}
