/*
 * Payload of IModelRatingService.RatingChanged: the model and its new star count.
 */
namespace GalteVex.V2.Core.Engine;

public sealed class ModelRatingChangedEventArgs(ModelKey key, int stars) : EventArgs
{
    public ModelKey Key { get; } = key;
    public int Stars { get; } = stars;
}
