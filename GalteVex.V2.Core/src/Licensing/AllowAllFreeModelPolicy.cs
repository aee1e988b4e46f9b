using GalteVex.V2.Core.Engine;
namespace GalteVex.V2.Core.Licensing;

/// <summary>Treats every model as free.</summary>
public sealed class AllowAllFreeModelPolicy : IFreeModelPolicy
{
    /// <summary>
    /// Ignores the key, so every model passes as free.
    /// </summary>
    public bool IsFree(ModelKey key) => true;
}
