/*
 * Detects and launches macOS apps through system tools: an mdfind Spotlight query on the bundle
 * identifier checks installation, and launching tries open -b before opening a scheme URL. When
 * not running on macOS, or without the needed macOS settings, both operations return false at
 * once. RunAsync runs each tool and returns its exit code and standard output. Exceptions are
 * logged at debug level and become false.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalteVex.V2.AppLauncher
{
    public sealed class MacosAppLauncher : IAppLauncher
    {
        private readonly ILogger<MacosAppLauncher> _log;

        public MacosAppLauncher(ILogger<MacosAppLauncher> log = null)
        {
            _log = log ?? NullLogger<MacosAppLauncher>.Instance;
        }

        public async Task<bool> IsInstalledAsync(
            AppLaunchDescriptor descriptor,
            CancellationToken ct = default)
        {
            var bundleId = descriptor?.Platforms?.Macos?.BundleId;
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ||
                string.IsNullOrWhiteSpace(bundleId))
            {
                return false;
            }

            try
            {
                // Backslashes are escaped before quotes so the backslash added for a quote is not
                // doubled: a'b becomes a\'b inside the single-quoted query.
                var quoted = bundleId.Replace("\\", "\\\\").Replace("'", "\\'");
                var probe = await RunAsync("/usr/bin/mdfind",
                    new[] { "kMDItemCFBundleIdentifier == '" + quoted + "'" },
                    ct).ConfigureAwait(false);
                // This needs both a zero exit and non-blank output listing the matching paths, so
                // an empty search result counts as not installed.
                return probe.Item1 == 0 &&
                       !string.IsNullOrWhiteSpace(probe.Item2);
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "mdfind probe failed for {BundleId}", bundleId);
                return false;
            }
        }

        public async Task<bool> TryLaunchAsync(
            AppLaunchDescriptor descriptor,
            CancellationToken ct = default)
        {
            var mac = descriptor?.Platforms?.Macos;
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ||
                mac == null)
            {
                return false;
            }

            try
            {
                // The bundle launch is tried first. A missing bundle identifier or a non-zero exit
                // falls through to the scheme URL.
                if (!string.IsNullOrWhiteSpace(mac.BundleId))
                {
                    var byBundle = await RunAsync("/usr/bin/open",
                        new[] { "-b", mac.BundleId }, ct).ConfigureAwait(false);
                    if (byBundle.Item1 == 0)
                    {
                        return true;
                    }
                }

                if (!string.IsNullOrWhiteSpace(mac.Scheme))
                {
                    var path = mac.DeepLinkPath ?? descriptor.DeepLinkPath ?? "open";
                    var byScheme = await RunAsync("/usr/bin/open",
                        new[] { mac.Scheme + "://" + path }, ct).ConfigureAwait(false);
                    if (byScheme.Item1 == 0)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "open launch failed for {AppId}",
                    descriptor?.AppId);
            }

            return false;
        }

        private static async Task<(int, string)> RunAsync(
            string file, string[] args, CancellationToken ct)
        {
            // Redirecting output requires UseShellExecute to be false.
            var psi = new ProcessStartInfo(file)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            foreach (var a in args)
            {
                // Each entry is passed as its own argument without shell parsing, so the mdfind
                // query stays one argument despite its spaces.
                psi.ArgumentList.Add(a);
            }

            using (var p = Process.Start(psi))
            {
                if (p == null)
                {
                    // Callers accept only exit code zero, so -1 always reads as failure.
                    return (-1, string.Empty);
                }

                // Reading starts before the wait so a child that fills the output pipe cannot
                // stall with nobody draining it.
                var outTask = p.StandardOutput.ReadToEndAsync();
                await Task.Run(() => p.WaitForExit(), ct)
                    .ConfigureAwait(false);
                var exit = p.ExitCode;
                var @out = await outTask.ConfigureAwait(false);
                return (exit, @out);
            }
        }
    }
}
