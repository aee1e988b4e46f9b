using GalteVex.V2.Core.Storage;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Home.Credits;

/// <summary>
/// Credits source registered by the host. No credits page ships in this build, so nothing reads
/// from it yet.
/// </summary>
public sealed class CreditsService : ICreditsService
{
    public CreditsService(ISharedStorage? storage = null, ILogger<CreditsService>? logger = null)
    {
    }
}
