using GalteVex.V2.Core.Engine;

namespace GalteVex.V2.Core.Voice;

/// <summary>A voice an engine offers: the model that speaks it, the voice id and its name.</summary>
public sealed record VoiceDescriptor(ModelKey Model, string Voice, string DisplayName);
