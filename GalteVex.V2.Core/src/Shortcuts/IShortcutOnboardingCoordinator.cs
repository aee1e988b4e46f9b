namespace GalteVex.V2.Core.Shortcuts;

/// <summary>
/// Offers the shortcut prompt once after install.
/// </summary>
public interface IShortcutOnboardingCoordinator
{
    bool HasBeenShown { get; }

    /// <summary>Shows the prompt over <paramref name="owner"/> unless it was shown before or the
    /// platform has no shortcuts.</summary>
    Task MaybeShowAsync(object owner, CancellationToken ct = default);

    /// <summary>Shows the prompt over <paramref name="owner"/> now.</summary>
    Task ShowAsync(object owner, CancellationToken ct = default);
}
