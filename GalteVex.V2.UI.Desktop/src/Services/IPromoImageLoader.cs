/*
 * Contract for asynchronously loading a bitmap from a URL; the result may be null.
 */
using Avalonia.Media.Imaging;

namespace GalteVex.V2.UI.Desktop.Services;

public interface IPromoImageLoader
{
    Task<Bitmap?> LoadAsync(string url, CancellationToken ct = default);
}
