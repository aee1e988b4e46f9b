/*
 * Lookup contract listing installed app manifests and the providers of a capability id.
 */
using System.Collections.Generic;

namespace GalteVex.V2.Capabilities;

public interface ICapabilityCatalog
{
    IReadOnlyList<CapabilityManifest> InstalledApps();

    IReadOnlyList<CapabilityManifest> ProvidersOf(string capabilityId);
}
