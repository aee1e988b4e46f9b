using System;

namespace GalteVex.V2.Voice;

/// <summary>
/// Persistent metadata for a user-added, reusable cloned voice that wraps a fixed
/// reference audio sample, so synthesis calls don't re-ship the audio file each
/// time. Stored alongside (but up in `%APPDATA%\GalteVex\Voices\`, not under an
/// engine's own folder), so one registered voice is usable by any engine.
/// </summary>
public sealed record VoiceClone(
    string Id,
    string Name,
    string Engine,
    string Locale,
    string ReferenceFormat,
    DateTimeOffset CreatedUtc,
    long ReferenceBytes);
