/*
 * Carries out requests for a desktop shortcut, Start and taskbar pins, and autostart at login on
 * Windows, and returns one result for each of the four actions. ApplyAsync resolves the
 * executable, the display name and, if it can, a packaged app user model id. Packaged apps are
 * reached through explorer's shell:AppsFolder entry. Unpackaged apps get a .lnk written through
 * the WScript.Shell COM object. Pinning looks for a shell verb whose name contains a known English
 * phrase and runs it, so an unpackaged app first needs a .lnk: the desktop shortcut if one was
 * set, otherwise a temporary file deleted afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using GalteVex.V2.Core.Diagnostics;
using GalteVex.V2.Core.Shortcuts;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Microsoft.Win32;

namespace GalteVex.V2.UI.Desktop.Shortcuts;

public sealed class WindowsShortcutInstaller : IShortcutInstaller
{
    /// <summary>
    /// Read by every helper for ExecutablePath, AppDisplayName, AppUserModelId, IconPath and
    /// LaunchArguments.
    /// </summary>
    private readonly ShortcutOptions _options;
    private readonly ILogger<WindowsShortcutInstaller> _log;

    public WindowsShortcutInstaller(
        IOptions<ShortcutOptions> options,
        ILogger<WindowsShortcutInstaller>? log = null)
    {
        // The options value is taken once here and kept for the life of the instance.
        _options = options.Value;
        // Falls back to a no-op logger so the helpers can log without null checks.
        _log = log ?? NullLogger<WindowsShortcutInstaller>.Instance;
    }

    public bool IsSupported => OperatingSystem.IsWindows();

    /// <summary>
    /// On other platforms this returns default-constructed flags instead of setting any of them.
    /// </summary>
    public ShortcutSupportFlags Supports => OperatingSystem.IsWindows()
        ? new ShortcutSupportFlags
        {
            PinToTaskbar = true,
            PinToStart = true,
            CreateDesktopShortcut = true,
            AutoStartOnLogin = true
        }
        : new ShortcutSupportFlags();

    public async Task<ShortcutInstallOutcome> ApplyAsync(ShortcutInstallRequest request, CancellationToken ct = default)
    {
        // Off Windows, all four actions are marked NotSupported, including ones that were not
        // requested.
        if (!OperatingSystem.IsWindows())
        {
            return new ShortcutInstallOutcome
            {
                PinToTaskbar = new ShortcutActionResult { NotSupported = true, Reason = "non-windows" },
                PinToStart = new ShortcutActionResult { NotSupported = true, Reason = "non-windows" },
                CreateDesktopShortcut = new ShortcutActionResult { NotSupported = true, Reason = "non-windows" },
                AutoStartOnLogin = new ShortcutActionResult { NotSupported = true, Reason = "non-windows" }
            };
        }

        // With no configured path, the shortcut targets the running process's main module.
        // MainModule can be null, which leaves exe null and is caught by the check below.
        var exe = _options.ExecutablePath ?? Process.GetCurrentProcess().MainModule?.FileName;
        // The display name falls back to the exe's file name without its extension, so
        // "C:\Apps\Tool.exe" gives "Tool".
        var display = _options.AppDisplayName ?? Path.GetFileNameWithoutExtension(exe);
        var packagedAumid = TryGetPackagedAumid(exe);
        // Any non-empty id counts as packaged, including an AppUserModelId set in options.
        var isPackaged = !string.IsNullOrEmpty(packagedAumid);

        // When the path or name is missing, nothing is written. Requested actions get Reason
        // "missing-options" and are not Succeeded; unrequested ones get empty results.
        if (string.IsNullOrWhiteSpace(exe) || string.IsNullOrWhiteSpace(display))
        {
            _log.LogWarning("Shortcut install missing ExecutablePath or AppDisplayName; nothing applied.");
            return new ShortcutInstallOutcome
            {
                CreateDesktopShortcut = request.CreateDesktopShortcut ? new ShortcutActionResult { Reason = "missing-options" } : new ShortcutActionResult(),
                AutoStartOnLogin = request.AutoStartOnLogin ? new ShortcutActionResult { Reason = "missing-options" } : new ShortcutActionResult(),
                PinToStart = request.PinToStart ? new ShortcutActionResult { Reason = "missing-options" } : new ShortcutActionResult(),
                PinToTaskbar = request.PinToTaskbar ? new ShortcutActionResult { Reason = "missing-options" } : new ShortcutActionResult()
            };
        }

        // Actions that were not requested keep these empty results in the outcome.
        var desktop = new ShortcutActionResult();
        var taskbar = new ShortcutActionResult();
        var start = new ShortcutActionResult();
        var startup = new ShortcutActionResult();

        // Shared between the desktop step and the pin step, so a desktop shortcut made here also
        // serves as the pin target.
        string? createdLnkPath = null;

        if (request.CreateDesktopShortcut)
        {
            // The helpers set the out path before writing, so createdLnkPath can be non-null even
            // when the write failed. InvokePinVerb then finds no file and reports "no-shortcut".
            desktop = isPackaged
                ? CreateAppsFolderDesktopShortcut(packagedAumid!, display, out createdLnkPath)
                : CreateDesktopShortcut(exe!, display, out createdLnkPath);
        }

        if (request.PinToTaskbar || request.PinToStart)
        {
            if (isPackaged)
            {
                if (request.PinToTaskbar)
                {
                    // Packaged apps are pinned straight from their AppsFolder entry, with no .lnk
                    // needed.
                    taskbar = InvokePinVerbViaAppsFolder(packagedAumid!, display, pinToStart: false);
                }

                if (request.PinToStart)
                {
                    start = InvokePinVerbViaAppsFolder(packagedAumid!, display, pinToStart: true);
                }
            }
            else
            {
                // A temporary .lnk is made only when the desktop step did not yield a path.
                if (createdLnkPath is null)
                {
                    var pinLnk = display + ".lnk";
                    // The marker plus a 32-hex-digit GUID ("N" format) keeps each name unique, for
                    // example "GalteVex-pin-<32 hex digits>-Tool.lnk". The cleanup below looks for
                    // this marker.
                    var pinPath = Path.Combine(
                        Path.GetTempPath(),
                        "GalteVex-pin-" + Guid.NewGuid().ToString("N") + "-" + pinLnk);
                    // If the write fails, createdLnkPath stays null and both pin calls report
                    // "no-shortcut".
                    if (CreateShortcutFile(exe!, pinPath).Succeeded)
                    {
                        createdLnkPath = pinPath;
                    }
                }

                if (request.PinToTaskbar)
                {
                    // Taskbar and Start pins run the verb on the same .lnk file.
                    taskbar = InvokePinVerb(createdLnkPath, pinToStart: false);
                }

                if (request.PinToStart)
                {
                    start = InvokePinVerb(createdLnkPath, pinToStart: true);
                }
            }
        }

        if (request.AutoStartOnLogin)
        {
            // Packaged apps get no Run entry; the action is reported as NotSupported.
            startup = isPackaged
                ? new ShortcutActionResult
                {
                    NotSupported = true,
                    Reason = "msix-no-startuptask-declared"
                }
                : SetAutoStart(exe!, display);
        }

        // Only the temporary pin shortcut is removed, recognized by its "GalteVex-pin-" marker. A
        // real desktop shortcut used for pinning is kept, and nothing is deleted when a desktop
        // shortcut was requested.
        if (!request.CreateDesktopShortcut
            && createdLnkPath is not null
            && File.Exists(createdLnkPath)
            && createdLnkPath.Contains("GalteVex-pin-", StringComparison.Ordinal))
        {
            // Delete errors are ignored and do not change any action's result.
            try { File.Delete(createdLnkPath); } catch { /* ignore */ }
        }

        // Nothing is actually awaited; all the COM and registry work above ran synchronously on
        // the caller's thread.
        await Task.CompletedTask;

        return new ShortcutInstallOutcome
        {
            PinToTaskbar = taskbar,
            PinToStart = start,
            CreateDesktopShortcut = desktop,
            AutoStartOnLogin = startup
        };
    }

    /// <summary>
    /// A configured AppUserModelId takes precedence. Otherwise the id is built from the package
    /// family name plus "!App", for example "Pkg_x1" becomes "Pkg_x1!App".
    /// </summary>
    private string? TryGetPackagedAumid(string? exe)
    {
        if (!string.IsNullOrWhiteSpace(_options.AppUserModelId))
        {
            return _options.AppUserModelId;
        }

        // A null parse result or an empty family name means the exe is treated as unpackaged.
        var pfn = WindowsPackageInfoHelper.TryParseFromExe(exe)?.PackageFamilyName;
        return string.IsNullOrEmpty(pfn) ? null : pfn + "!App";
    }

    [SupportedOSPlatform("windows")]
    private ShortcutActionResult CreateAppsFolderDesktopShortcut(string aumid, string display, out string? path)
    {
        // An empty desktop folder path means no shortcut can be placed, and the out path is null.
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (string.IsNullOrEmpty(desktop))
        {
            path = null;
            return new ShortcutActionResult { Reason = "no-desktop-folder" };
        }

        path = Path.Combine(desktop, display + ".lnk");
        try
        {
            // Late-bound COM lookup; a null type means the ProgID is not registered, reported as
            // NotSupported.
            var t = Type.GetTypeFromProgID("WScript.Shell");
            if (t is null)
            {
                return new ShortcutActionResult { NotSupported = true, Reason = "no-wscript-shell" };
            }

            var shellInst = Activator.CreateInstance(t);
            try
            {
                dynamic shell = shellInst!;
                var link = shell.CreateShortcut(path);
                try
                {
                    // The shortcut runs explorer.exe with a shell:AppsFolder\<aumid> argument, so
                    // the app is launched by its id rather than by a file path.
                    link.TargetPath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                        "explorer.exe");
                    link.Arguments = $"shell:AppsFolder\\{aumid}";
                    link.WorkingDirectory = string.Empty;
                    var icon = _options.IconPath;
                    if (!string.IsNullOrEmpty(icon) && File.Exists(icon))
                    {
                        // The ",0" suffix selects the first icon resource in the file. With no
                        // usable IconPath, IconLocation is left unset.
                        link.IconLocation = icon + ",0";
                    }

                    link.Save();
                    return new ShortcutActionResult { Succeeded = true };
                }
                finally
                {
                    // The nested finally blocks release the link and then the shell object even if
                    // Save throws. The outer catch turns any exception into a Reason holding its
                    // message.
                    Marshal.FinalReleaseComObject(link);
                }
            }
            finally
            {
                Marshal.FinalReleaseComObject(shellInst!);
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Failed to write AppsFolder shortcut at {Path}", path);
            return new ShortcutActionResult { Reason = ex.Message };
        }
    }

    [SupportedOSPlatform("windows")]
    private ShortcutActionResult InvokePinVerbViaAppsFolder(string aumid, string display, bool pinToStart)
    {
        // Candidates are matched as case-insensitive substrings. The shorter forms "Pin to S" and
        // "Pin to t" also match longer wordings that start the same way.
        var verbCandidates = pinToStart
            ? new[] { "Pin to Start", "Pin to Start screen", "Pin to S" }
            : new[] { "Pin to taskbar", "Pin to t" };

        try
        {
            var shellAppType = Type.GetTypeFromProgID("Shell.Application");
            if (shellAppType is null)
            {
                return new ShortcutActionResult { NotSupported = true, Reason = "no-shell-application" };
            }

            var shellAppInst = Activator.CreateInstance(shellAppType);
            try
            {
                dynamic shellApp = shellAppInst!;
                // The shell:AppsFolder namespace lists installed apps, which can be looked up by
                // their user model id.
                var folder = shellApp.NameSpace("shell:AppsFolder");
                if (folder is null)
                {
                    return new ShortcutActionResult { Reason = "appsfolder-null" };
                }

                var item = folder.ParseName(aumid);
                if (item is null)
                {
                    return new ShortcutActionResult { Reason = "app-not-in-appsfolder: " + aumid };
                }

                // Verbs are checked in the order the shell returns them, and only the first match
                // is run.
                foreach (var verb in item.Verbs())
                {
                    // "&" marks menu accelerators and is removed before matching, so "Pin to
                    // tas&kbar" becomes "Pin to taskbar".
                    var name = ((string?)verb.Name ?? string.Empty).Replace("&", string.Empty);
                    foreach (var candidate in verbCandidates)
                    {
                        if (name.IndexOf(candidate, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // Succeeded means only that a matching verb was invoked; the pin
                            // itself is not checked afterwards.
                            verb.DoIt();
                            return new ShortcutActionResult { Succeeded = true };
                        }
                    }
                }

                // With no matching verb, the action is reported as NotSupported, with a reason
                // that depends on the target.
                return new ShortcutActionResult
                {
                    NotSupported = true,
                    Reason = pinToStart ? "no-pin-to-start-verb" : "no-pin-to-taskbar-verb-msix-policy"
                };
            }
            finally
            {
                Marshal.FinalReleaseComObject(shellAppInst!);
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(
                ex,
                "AppsFolder pin verb invocation failed (aumid={Aumid}, pinToStart={PinToStart})",
                aumid,
                pinToStart);
            return new ShortcutActionResult { Reason = ex.Message };
        }
    }

    [SupportedOSPlatform("windows")]
    private ShortcutActionResult CreateDesktopShortcut(string exe, string display, out string? path)
    {
        // Same desktop lookup as the AppsFolder variant. Here the .lnk points directly at the exe.
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (string.IsNullOrEmpty(desktop))
        {
            path = null;
            return new ShortcutActionResult { Reason = "no-desktop-folder" };
        }

        // The path is set before the write, so the caller receives it whether or not the write
        // succeeds.
        path = Path.Combine(desktop, display + ".lnk");
        return CreateShortcutFile(exe, path);
    }

    [SupportedOSPlatform("windows")]
    private ShortcutActionResult CreateShortcutFile(string exe, string lnkPath)
    {
        try
        {
            var t = Type.GetTypeFromProgID("WScript.Shell");
            if (t is null)
            {
                return new ShortcutActionResult { NotSupported = true, Reason = "no-wscript-shell" };
            }

            var shellInst = Activator.CreateInstance(t);
            try
            {
                dynamic shell = shellInst!;
                var link = shell.CreateShortcut(lnkPath);
                try
                {
                    link.TargetPath = exe;
                    // Runs from the exe's own folder; if Path.GetDirectoryName returns null, an
                    // empty string is used.
                    link.WorkingDirectory = Path.GetDirectoryName(exe) ?? string.Empty;
                    if (!string.IsNullOrEmpty(_options.LaunchArguments))
                    {
                        // Arguments are set only when configured, and the same string is appended
                        // to the autostart command.
                        link.Arguments = _options.LaunchArguments;
                    }

                    var icon = _options.IconPath;
                    if (!string.IsNullOrEmpty(icon) && File.Exists(icon))
                    {
                        link.IconLocation = icon + ",0";
                    }
                    else
                    {
                        // With no usable IconPath, the icon comes from the first icon resource in
                        // the exe.
                        link.IconLocation = exe + ",0";
                    }

                    link.Save();
                    return new ShortcutActionResult { Succeeded = true };
                }
                finally
                {
                    Marshal.FinalReleaseComObject(link);
                }
            }
            finally
            {
                Marshal.FinalReleaseComObject(shellInst!);
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Failed to write shortcut at {Path}", lnkPath);
            return new ShortcutActionResult { Reason = ex.Message };
        }
    }

    [SupportedOSPlatform("windows")]
    private ShortcutActionResult InvokePinVerb(string? lnkPath, bool pinToStart)
    {
        // Covers a null path and a .lnk that could not be written.
        if (string.IsNullOrEmpty(lnkPath) || !File.Exists(lnkPath))
        {
            return new ShortcutActionResult { Reason = "no-shortcut" };
        }

        // Same candidates and substring matching as the AppsFolder variant.
        var verbCandidates = pinToStart
            ? new[] { "Pin to Start", "Pin to Start screen", "Pin to S" }
            : new[] { "Pin to taskbar", "Pin to t" };

        try
        {
            var shellAppType = Type.GetTypeFromProgID("Shell.Application");
            if (shellAppType is null)
            {
                return new ShortcutActionResult { NotSupported = true, Reason = "no-shell-application" };
            }

            var shellAppInst = Activator.CreateInstance(shellAppType);
            try
            {
                dynamic shellApp = shellAppInst!;
                // The shell item for the .lnk is found by opening its folder as a namespace and
                // then parsing its file name in that folder.
                var folder = shellApp.NameSpace(Path.GetDirectoryName(lnkPath));
                if (folder is null)
                {
                    return new ShortcutActionResult { Reason = "namespace-null" };
                }

                var item = folder.ParseName(Path.GetFileName(lnkPath));
                if (item is null)
                {
                    return new ShortcutActionResult { Reason = "item-null" };
                }

                foreach (var verb in item.Verbs())
                {
                    var name = ((string?)verb.Name ?? string.Empty).Replace("&", string.Empty);
                    foreach (var candidate in verbCandidates)
                    {
                        if (name.IndexOf(candidate, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            verb.DoIt();
                            return new ShortcutActionResult { Succeeded = true };
                        }
                    }
                }

                // Here the taskbar reason is "no-pin-to-taskbar-verb", without the msix suffix of
                // the packaged path.
                return new ShortcutActionResult
                {
                    NotSupported = true,
                    Reason = pinToStart ? "no-pin-to-start-verb" : "no-pin-to-taskbar-verb"
                };
            }
            finally
            {
                Marshal.FinalReleaseComObject(shellAppInst!);
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Pin verb invocation failed (pinToStart={PinToStart})", pinToStart);
            return new ShortcutActionResult { Reason = ex.Message };
        }
    }

    [SupportedOSPlatform("windows")]
    private ShortcutActionResult SetAutoStart(string exe, string valueName)
    {
        try
        {
            // CreateSubKey opens the per-user Run key, or creates it if missing, with write
            // access; the using disposes the handle.
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
            if (key is null)
            {
                return new ShortcutActionResult { Reason = "no-run-key" };
            }

            // The exe path is quoted so that spaces survive. For "C:\Program Files\Tool\Tool.exe"
            // with LaunchArguments "--min", the value is "\"C:\Program Files\Tool\Tool.exe\"
            // --min".
            var command = "\"" + exe + "\"";
            if (!string.IsNullOrEmpty(_options.LaunchArguments))
            {
                command += " " + _options.LaunchArguments;
            }

            // The value is named after the display name, so repeated calls overwrite a single
            // entry instead of adding new ones.
            key.SetValue(valueName, command, RegistryValueKind.String);
            return new ShortcutActionResult { Succeeded = true };
        }
        catch (Exception ex)
        {
            // Registry errors are logged and returned as a Reason; nothing is thrown to
            // ApplyAsync.
            _log.LogWarning(ex, "Failed to set HKCU\\Run autostart entry");
            return new ShortcutActionResult { Reason = ex.Message };
        }
    }
}
