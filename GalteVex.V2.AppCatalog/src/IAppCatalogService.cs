/*
 * Exposes one cancellable asynchronous operation that loads an app catalog.
 */
using System.Threading;
using System.Threading.Tasks;

namespace GalteVex.V2.AppCatalog;

public interface IAppCatalogService
{
    Task<AppCatalog> LoadAsync(CancellationToken ct = default);
}
