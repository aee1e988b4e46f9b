namespace GalteVex.V2.Core.Diagnostics;

/// <summary>
/// Log text for an attachment: its file name, the text, the non-empty lines and files it holds,
/// and the bytes read from disk.
/// </summary>
public sealed record DiagnosticLogSnapshot(
    string? FileName,
    string? Text,
    int Lines,
    int Files,
    long BytesRead);
