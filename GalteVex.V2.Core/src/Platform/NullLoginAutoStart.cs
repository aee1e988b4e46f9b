namespace GalteVex.V2.Core.Platform;

/// <summary>
/// No-op implementation of <see cref="ILoginAutoStart"/>: login launch unsupported,
/// never enabled.
/// </summary>
public sealed class NullLoginAutoStart : ILoginAutoStart
{
    /// <summary>
    /// Always <c>false</c> — the no-op implementation supports no login launch.
    /// </summary>
    public bool IsSupported => false;

    /// <summary>
    /// Always <c>false</c> — nothing is ever enabled.
    /// </summary>
    public bool IsEnabled() => false;

    /// <summary>
    /// Always refuses (<c>false</c>) — login launch is unsupported and no state changes.
    /// </summary>
    public bool SetEnabled(bool enabled) => false;
}
