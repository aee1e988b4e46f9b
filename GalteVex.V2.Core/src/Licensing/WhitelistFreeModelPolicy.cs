/*
 * Treats a model as free only when its ModelKey is in the set given at construction.
 */
using System.Collections.Generic;
using GalteVex.V2.Core.Engine;

namespace GalteVex.V2.Core.Licensing;

public sealed class WhitelistFreeModelPolicy : IFreeModelPolicy
{
    private readonly HashSet<ModelKey> _free;
    /// <summary>
    /// Matching relies on ModelKey equality, and a null sequence throws here.
    /// </summary>
    public WhitelistFreeModelPolicy(IEnumerable<ModelKey> freeKeys) => _free = new HashSet<ModelKey>(freeKeys);
    public bool IsFree(ModelKey key) => _free.Contains(key);
}
