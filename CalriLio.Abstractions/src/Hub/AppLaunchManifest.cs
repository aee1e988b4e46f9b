namespace CalriLio.Abstractions.Hub;

/// <summary>
/// Hub-owned in-memory blueprint for launching one App instance.
/// </summary>
/// <param name="AppId">Stable App identifier (matches <see cref="AppInstanceRegistration.AppId"/>).</param>
/// <param name="Name">Human-readable App name (matches <see cref="AppInstanceRegistration.AppName"/>).</param>
/// <param name="Executable">Path to the App's launcher binary.</param>
/// <param name="Args">Argv appended after the executable.</param>
/// <param name="WorkingDirectory">Optional cwd override.</param>
/// <param name="Icon">Optional file:// URI or relative path to a tray icon.</param>
/// <param name="Sharing">
/// Optional per-App default <see cref="SharingPolicy"/> applied when a launch
/// doesn't pass one explicitly.
/// </param>
public sealed record AppLaunchManifest(
    string                    AppId,
    string                    Name,
    string                    Executable,
    IReadOnlyList<string>     Args,
    string?                   WorkingDirectory = null,
    string?                   Icon             = null,
    SharingPolicy?            Sharing          = null);
