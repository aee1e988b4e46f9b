using System.Reflection;

namespace GalteVex.V2.Core.Diagnostics;

public static class AppVersionHelper
{
    /// <summary>
    /// The package version when running packaged, else the entry assembly's informational version
    /// (without a <c>+commit</c> suffix), else <paramref name="fallback"/>.
    /// </summary>
    public static string Resolve(string fallback)
    {
        var package = WindowsPackageInfoHelper.TryParseFromExe(Environment.ProcessPath);
        if (!string.IsNullOrEmpty(package?.Version)) return package.Version;
        var informational = Assembly.GetEntryAssembly()?
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        return string.IsNullOrWhiteSpace(informational) ? fallback : informational.Split('+')[0];
    }
}
