namespace GalteVex.V2.AppServer.Client;

/// <summary>
/// Opt-in to roaming settings sync. Any module / app can implement this
/// to declare the slice of <see cref="ISettingsStore"/> keys it wants
/// mirrored to App.Server. The host enumerates every registered
/// contributor at startup and unions their prefixes.
///
/// Machine-local key namespaces (hotkeys, window positions, cache
/// pointers, tessdata paths) are intentionally never roamed — they
/// wouldn't make sense on a second machine and could break it. Anything
/// that *should* follow a user across machines must come through a
/// contributor opting in.
/// </summary>
public interface IRoamingSettingsContributor
{
    /// <summary>
    /// Settings key prefixes to roam. A key roams if it starts with any
    /// of these prefixes. Case-sensitive ordinal compare. Empty result
    /// means "no host-level roaming" — AuthUsage.* is still the global
    /// minimum (always roamed).
    /// </summary>
    IEnumerable<string> RoamingKeyPrefixes { get; }
}
