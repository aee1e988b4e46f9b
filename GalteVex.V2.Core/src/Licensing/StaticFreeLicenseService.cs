/*
 * License service fixed at the Free tier that still grants every feature and never raises Changed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GalteVex.V2.Core.Licensing;

public sealed class StaticFreeLicenseService : ILicenseService
{
    public LicenseTier Tier => LicenseTier.Free;

    public Task<bool> HasFeatureAsync(string featureId, CancellationToken ct = default) =>
        Task.FromResult(true);

    /// <summary>
    /// Empty accessors discard subscribers because the tier never changes.
    /// </summary>
    public event EventHandler? Changed
    {
        add { }
        remove { }
    }
}
