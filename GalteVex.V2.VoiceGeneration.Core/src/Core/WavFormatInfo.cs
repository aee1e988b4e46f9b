namespace GalteVex.V2.VoiceGeneration.Core;

/// <summary>The PCM format of a WAV stream and the offset where its sample data starts.</summary>
public readonly record struct WavFormatInfo(int SampleRate, int Channels, int BitsPerSample, int DataOffset);
