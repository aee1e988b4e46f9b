namespace GalteVex.V2.Home.Promotions;

/// <summary>Remembers which Home promo banners the user has dismissed.</summary>
public interface IPromoDismissalStore
{
    bool IsDismissed(string promoId);

    Task DismissAsync(string promoId, CancellationToken ct = default);
}
