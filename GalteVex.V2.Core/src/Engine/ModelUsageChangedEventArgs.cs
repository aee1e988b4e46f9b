/*
 * Payload of IModelUsageTracker.UsageChanged, naming the model whose usage changed.
 */
namespace GalteVex.V2.Core.Engine;

public sealed class ModelUsageChangedEventArgs(ModelKey key) : EventArgs
{
    public ModelKey Key { get; } = key;
}
