namespace GalteVex.V2.Chat.Voice.Services;

/// <summary>
/// Fraction is stored as given; this record does not derive it from BytesRead and Total.
/// </summary>
public sealed record WhisperModelProgress(long BytesRead, long Total, double Fraction);
