namespace GalteVex.V2.Core.Engine;

/// <summary>
/// The user's own star ratings (0 to 5) of models.
/// </summary>
public interface IModelRatingService
{
    /// <summary>Null when the model is unrated.</summary>
    int? GetRating(ModelKey key);
    bool CanRate(ModelKey key);
    event EventHandler<ModelRatingChangedEventArgs>? RatingChanged;
    Task SetRatingAsync(ModelKey key, int starsZeroToFive, CancellationToken ct = default);
    IReadOnlyDictionary<ModelKey, int> All { get; }
}
