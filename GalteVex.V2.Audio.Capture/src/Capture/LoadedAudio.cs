namespace GalteVex.V2.Audio.Capture;

/// <summary>Audio ready to read: the stream, its format ("wav", "pcm16", "mp3", …) and its layout.</summary>
public sealed record LoadedAudio(Stream Stream, string Format, int SampleRate, int Channels);
