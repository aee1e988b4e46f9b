#nullable enable

using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

namespace GalteVex.V2.Registration
{
    /// <summary>
    /// Snapshot of the host's installation metadata.
    ///
    /// Cross-platform shape — every property falls back to <c>null</c> on platforms
    /// where the underlying signal cannot be introspected.
    /// </summary>
    /// <param name="AppVersion">Application version, when it can be determined.</param>
    /// <param name="AppOrigin">Origin tag: "Store" / "sideload" / "dev" / null when unknown.</param>
    /// <param name="Platform">Cross-platform OS family.</param>
    /// <param name="OsVersion">OS version (major.minor.build).</param>
    /// <param name="Arch">OS architecture in lower case, e.g. "x64" / "x86" / "arm64" / "arm".</param>
    /// <param name="Locale">UI culture name (e.g. "en-US").</param>
    public sealed record ClientInstallInfo(
        string? AppVersion,
        string? AppOrigin,
        string? Platform,
        string? OsVersion,
        string? Arch,
        string? Locale)
    {
        /// <summary>
        /// Best-effort detection from the current process and runtime APIs.
        /// Cached after first call. May return all-null on platforms where the
        /// corresponding signal is unavailable.
        /// </summary>
        public static ClientInstallInfo Detect()
            => _cached ??= Build();

        /// <summary>
        /// Each signal is probed in its own try so one failing API leaves only its own field null.
        /// </summary>
        private static ClientInstallInfo Build()
        {
            // 1. AppVersion — try the package version first; falls back to the
            //    entry assembly's FileVersionInfo.
            string? appVersion = null;
            string? origin     = null;
            try
            {
                // A throw anywhere in this block also skips the entry-assembly fallback, leaving
                // both version and origin null.
                GalteVex.V2.Core.Diagnostics.WindowsPackageInfo? pkg = GalteVex.V2.Core.Diagnostics.WindowsPackageInfoHelper.TryParseFromExe(System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName);
                if (pkg is not null)
                {
                    appVersion = pkg.Version;
                    origin     = pkg.IsStore ? "Store" : "sideload";
                }
                // Also reached when a package is found but has no version; then origin keeps the
                // package tag unless a file version replaces it.
                if (appVersion is null)
                {
                    System.Reflection.Assembly? asm = System.Reflection.Assembly.GetEntryAssembly();
                    // Location is empty for single-file bundles, so those builds get no version
                    // from this path.
                    if (asm is not null && !string.IsNullOrEmpty(asm.Location))
                    {
                        string? fv = System.Diagnostics.FileVersionInfo
                            .GetVersionInfo(asm.Location).FileVersion;
                        if (!string.IsNullOrEmpty(fv))
                        {
                            appVersion = fv;
                            origin     = "dev";
                        }
                    }
                }
            }
            catch { /* leave nulls — null means unknown. */ }

            // 2. Platform / OS version / arch / locale — .NET BCL only.
            string? platform = null;
            try
            {
                // No match leaves platform null rather than guessing.
                if (OperatingSystem.IsWindows())    platform = "windows";
                else if (OperatingSystem.IsMacOS()) platform = "macos";
                else if (OperatingSystem.IsLinux()) platform = "linux";
                else if (OperatingSystem.IsAndroid()) platform = "android";
                else if (OperatingSystem.IsIOS())     platform = "ios";
                else if (OperatingSystem.IsBrowser()) platform = "browser";
            }
            catch { }

            string? osVersion = null;
            // Major.minor.build only, e.g. 10.0.22631.0 becomes "10.0.22631"; throws if fewer than
            // three parts exist.
            try { osVersion = Environment.OSVersion.Version.ToString(3); } catch { }

            string? arch = null;
            // Enum name lowered, e.g. X64 becomes "x64", Arm64 becomes "arm64".
            try { arch = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(); } catch { }

            string? locale = null;
            try { locale = System.Globalization.CultureInfo.CurrentUICulture.Name; } catch { }

            return new ClientInstallInfo(
                appVersion,
                origin,
                platform,
                osVersion,
                arch,
                locale);
        }

        /// <summary>
        /// Unsynchronized, so concurrent first calls may each run Build; whichever result lands is
        /// kept.
        /// </summary>
        private static ClientInstallInfo? _cached;
    }
}
