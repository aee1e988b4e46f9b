namespace GalteVex.V2.Core.Shortcuts;

/// <summary>
/// <see cref="IShortcutInstaller"/> for platforms without shortcuts: supports nothing and
/// reports every action as not supported.
/// </summary>
public sealed class NullShortcutInstaller : IShortcutInstaller
{
    public static NullShortcutInstaller Instance { get; } = new();

    private NullShortcutInstaller()
    {
    }

    public bool IsSupported => false;

    public ShortcutSupportFlags Supports { get; } = new();

    public Task<ShortcutInstallOutcome> ApplyAsync(ShortcutInstallRequest request, CancellationToken ct = default)
    {
        var none = new ShortcutActionResult { NotSupported = true, Reason = "not-supported" };
        return Task.FromResult(new ShortcutInstallOutcome
        {
            PinToTaskbar = none,
            PinToStart = none,
            CreateDesktopShortcut = none,
            AutoStartOnLogin = none,
        });
    }
}
