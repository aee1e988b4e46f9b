/*
 * Exposes a list of paid add-on Store IDs, marked obsolete in favor of a per-app catalog
 * registered through DI.
 */
using Windows.Services.Store;

namespace GalteVex.V2.Licensing.Windows;

[Obsolete(
    "Use GalteVex.V2.Core.Licensing.IStoreEntitlementCatalog. " +
    "Register a per-app catalog via DI; see docs/v2/architecture/licensing.md.")]
internal static class MicrosoftStoreEntitlement
{
    /// <summary>
    /// The list is empty, so iterating it yields nothing.
    /// </summary>
    public static readonly string[] PaidAddOnStoreIds =
        Array.Empty<string>();
}
