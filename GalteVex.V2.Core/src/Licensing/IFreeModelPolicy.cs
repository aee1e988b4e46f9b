using GalteVex.V2.Core.Engine;

namespace GalteVex.V2.Core.Licensing;

/// <summary>
/// Decides which models may be used on the Free tier.
/// </summary>
public interface IFreeModelPolicy
{
    bool IsFree(ModelKey key);
}
