namespace GalteVex.V2.Core.Speech;

/// <summary>A model that turns a voice into a speaker embedding.</summary>
public sealed record SpeakerEmbeddingModelDescriptor(string Id, string DisplayName);
