using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace GalteVex.V2.Core.Diagnostics;

/// <summary>
/// Reads the Windows package identity of a packaged (MSIX) executable from its install folder,
/// <c>…\WindowsApps\{Name}_{Version}_{Arch}_{ResourceId}_{PublisherHash}\…</c>.
/// </summary>
public static class WindowsPackageInfoHelper
{
    /// <summary>
    /// Null off Windows, for a blank path, or for an executable outside a package folder.
    /// <see cref="WindowsPackageInfo.IsStore"/> is true when the manifest publisher is a Store-assigned
    /// <c>CN=&lt;GUID&gt;</c>.
    /// </summary>
    public static WindowsPackageInfo? TryParseFromExe(string? exePath)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(exePath)) return null;
        try
        {
            for (var dir = Path.GetDirectoryName(Path.GetFullPath(exePath)); dir is not null; dir = Path.GetDirectoryName(dir))
            {
                if (!string.Equals(Path.GetFileName(Path.GetDirectoryName(dir)), "WindowsApps", StringComparison.OrdinalIgnoreCase))
                    continue;
                var parts = Path.GetFileName(dir).Split('_');
                if (parts.Length != 5 || parts[0].Length == 0 || parts[1].Length == 0) return null;
                var manifest = Path.Combine(dir, "AppxManifest.xml");
                var publisher = File.Exists(manifest)
                    ? XDocument.Load(manifest).Descendants().FirstOrDefault(e => e.Name.LocalName == "Identity")?.Attribute("Publisher")?.Value
                    : null;
                var isStore = publisher is not null && Regex.IsMatch(publisher, "^CN=[0-9A-Fa-f]{8}(-[0-9A-Fa-f]{4}){3}-[0-9A-Fa-f]{12}$");
                return new WindowsPackageInfo(parts[0], parts[1], parts[4], isStore);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or System.Xml.XmlException)
        {
            // An unreadable folder or manifest counts as not packaged.
        }
        return null;
    }
}
