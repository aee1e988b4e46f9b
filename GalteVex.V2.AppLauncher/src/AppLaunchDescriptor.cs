/*
 * Holds an immutable app identifier, per-platform launch settings and an optional deep-link path;
 * the constructor rejects a blank identifier and null platform settings.
 */
using System;
using GalteVex.V2.AppCatalog;

namespace GalteVex.V2.AppLauncher
{
    public sealed class AppLaunchDescriptor
    {
        public AppLaunchDescriptor(
            string appId,
            AppLaunchPlatforms platforms,
            string deepLinkPath = null)
        {
            if (string.IsNullOrWhiteSpace(appId))
            {
                throw new ArgumentException("appId required", nameof(appId));
            }

            AppId = appId;
            Platforms = platforms ?? throw new ArgumentNullException(nameof(platforms));
            // Null is allowed here; the macOS launcher then falls back to its platform path or to
            // "open".
            DeepLinkPath = deepLinkPath;
        }

        public string AppId { get; }

        public AppLaunchPlatforms Platforms { get; }

        public string DeepLinkPath { get; }
    }
}
