using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace GalteVex.V2.UI.Desktop.FileAssociation;

/// <summary>
/// Windows implementation of <see cref="IFileAssociationService"/>. Registers a
/// per-user ProgID for each file type (HKCU only, no elevation) and reads back
/// whether this app currently owns the association.
/// </summary>
/// <remarks>
/// The default for a file type is decided by the user's UserChoice entry, which
/// an app cannot simply write. The ProgID registered here makes the app appear
/// in the "Open with" list; the *default* itself has to be granted through the
/// OS Settings UI (<see cref="RegisterAndPromptAsync"/> opens it). That handoff
/// is the supported path for a non-admin installer.
/// </remarks>
public sealed class WindowsFileAssociationService : IFileAssociationService
{
    private readonly ILogger? _log;

    public WindowsFileAssociationService(ILogger<WindowsFileAssociationService>? log = null)
    {
        _log = log;
    }

    public bool IsSupported => OperatingSystem.IsWindows();

    /// <summary>
    /// Normalises the extension for the ProgID: prefix "App" with ".DOCX" gives "App.docx".
    /// Registry paths below still use the extension as given.
    /// </summary>
    private static string ProgIdFor(FileAssociationRequest req, string ext) =>
        $"{req.ProgIdPrefix}.{ext.TrimStart('.').ToLowerInvariant()}";

    public FileAssociationState GetState(FileAssociationRequest request)
    {
        // An empty extension list would otherwise leave both flags true, reporting the app as
        // default for nothing.
        if (!OperatingSystem.IsWindows() || request.Extensions.Count == 0)
            return new FileAssociationState(IsRegistered: false, IsDefault: false);

        try
        {
            // Both flags start true and are only cleared, so the result holds only if every
            // extension passes; one miss clears it for the whole request.
            bool registered = true, isDefault = true;
            foreach (var ext in request.Extensions)
            {
                var progId = ProgIdFor(request, ext);
                using (var k = Registry.CurrentUser.OpenSubKey($@"Software\Classes\{progId}"))
                    if (k is null) registered = false;

                // Default means the UserChoice ProgId for this extension equals ours, compared
                // case-insensitively; a missing key or value counts as not default.
                using (var choice = Registry.CurrentUser.OpenSubKey(
                           $@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\{ext}\UserChoice"))
                    if (!string.Equals(choice?.GetValue("ProgId") as string, progId, StringComparison.OrdinalIgnoreCase))
                        isDefault = false;
            }
            return new FileAssociationState(registered, isDefault);
        }
        catch (Exception ex)
        {
            // Any registry failure reports not registered and not default, never throws.
            _log?.LogDebug(ex, "Reading file-association state failed for {Prefix}", request.ProgIdPrefix);
            return new FileAssociationState(false, false);
        }
    }

    /// <summary>
    /// Registers the ProgIDs (safe, idempotent), then hands the user the OS
    /// Settings page where they pick the app as the default for these types.
    /// </summary>
    public Task RegisterAndPromptAsync(FileAssociationRequest request)
    {
        if (!OperatingSystem.IsWindows())
            return Task.CompletedTask;

        try
        {
            // Falls back to the main module path when ProcessPath is null; with no path at all,
            // registration is skipped but settings still open.
            var exePath = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName;
            if (!string.IsNullOrEmpty(exePath))
            {
                foreach (var ext in request.Extensions)
                {
                    var progId = ProgIdFor(request, ext);

                    // ProgID → our exe.
                    using (var root = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{progId}"))
                    {
                        // Each extension gets its own ProgID, so the display name carries the
                        // extension to tell them apart in Windows lists.
                        root.SetValue(null, $"{request.AppDisplayName} ({ext})");
                        using (var icon = root.CreateSubKey("DefaultIcon"))
                            icon.SetValue(null, $"\"{exePath}\",0");
                        using (var cmd = root.CreateSubKey(@"shell\open\command"))
                            cmd.SetValue(null, $"\"{exePath}\" \"%1\"");
                    }

                    // Advertise under the plain extension's "Open with" list.
                    using (var ow = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{ext}\OpenWithProgIds"))
                        ow.SetValue(progId, Array.Empty<byte>(), RegistryValueKind.None);
                }

                _log?.LogInformation("Registered ProgIDs for {Prefix} ({Exts}) → {Exe}",
                    request.ProgIdPrefix, string.Join(",", request.Extensions), exePath);
            }
        }
        catch (Exception ex)
        {
            // A registration failure is logged and swallowed so the settings page below still
            // opens.
            _log?.LogDebug(ex, "Registering file-association ProgIDs failed for {Prefix}", request.ProgIdPrefix);
        }

        try
        {
            // The ms-settings URI only resolves through the shell, so UseShellExecute must be
            // true.
            Process.Start(new ProcessStartInfo("ms-settings:defaultapps") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _log?.LogDebug(ex, "Opening default-apps settings failed");
        }

        // All work here is synchronous; the Task exists only to fit the interface.
        return Task.CompletedTask;
    }
}
