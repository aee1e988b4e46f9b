/*
 * Holds a Windows package's identity, version, publisher hash and store flag, and derives a family
 * name from them.
 */
using System;

namespace GalteVex.V2.Core.Diagnostics
{
    public sealed record WindowsPackageInfo(string IdentityName, string Version, string PublisherHash, bool IsStore)
    {
        /// <summary>
        /// Null unless both parts are non-empty; identity "App" with hash "abc" gives "App_abc".
        /// </summary>
        public string PackageFamilyName =>
            IdentityName is { Length: > 0 } id && PublisherHash is { Length: > 0 } pub
                ? $"{id}_{pub}"
                : null;
    }
}
