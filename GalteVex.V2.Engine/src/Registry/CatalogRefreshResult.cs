/*
 * Record pairing added and updated counts with lists of queried sources and error messages.
 */
using System.Collections.Generic;

namespace GalteVex.V2.Engine.Registry
{
    public sealed record CatalogRefreshResult(
        int Added,
        int Updated,
        IReadOnlyList<string> SourcesQueried,
        IReadOnlyList<string> Errors);
}
