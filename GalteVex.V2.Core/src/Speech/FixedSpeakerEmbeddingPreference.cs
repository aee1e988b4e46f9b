/*
 * Pins the speaker-embedding preference to one model descriptor, the catalog default unless one is
 * passed; selection always reports false and change handlers are discarded, never raised.
 */
namespace GalteVex.V2.Core.Speech;

public sealed class FixedSpeakerEmbeddingPreference : ISpeakerEmbeddingPreference
{
    private readonly SpeakerEmbeddingModelDescriptor _model;

    public FixedSpeakerEmbeddingPreference(SpeakerEmbeddingModelDescriptor? model = null)
    {
        _model = model ?? SpeakerEmbeddingCatalog.Default;
    }

    public SpeakerEmbeddingModelDescriptor Current => _model;
    public string SelectedId => _model.Id;
    /// <summary>
    /// Reference equality: a different instance with equal values is not allowed.
    /// </summary>
    public bool IsAllowed(SpeakerEmbeddingModelDescriptor model) => ReferenceEquals(model, _model);

    public Task<bool> SelectAsync(string modelId, CancellationToken ct = default)
        => Task.FromResult(false);

    public event Action? Changed
    {
        add { }
        remove { }
    }
}
