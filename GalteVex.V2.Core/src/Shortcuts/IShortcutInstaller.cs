namespace GalteVex.V2.Core.Shortcuts;

/// <summary>
/// Creates desktop shortcuts, pins and login start for the app on platforms that have them.
/// </summary>
public interface IShortcutInstaller
{
    bool IsSupported { get; }

    /// <summary>The actions this platform offers.</summary>
    ShortcutSupportFlags Supports { get; }

    /// <summary>Runs each requested action and reports each result apart.</summary>
    Task<ShortcutInstallOutcome> ApplyAsync(ShortcutInstallRequest request, CancellationToken ct = default);
}
