using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Licensing;

namespace GalteVex.V2.Core.Speech;

/// <summary>
/// A speech-recognition model: its key, name, whether it handles languages other than English,
/// whether its weights must be downloaded, the tier it needs, and whether it is installed.
/// </summary>
public sealed record SpeechModelDescriptor(
    ModelKey Key,
    string DisplayName,
    bool Multilingual,
    bool RequiresDownload,
    LicenseTier RequiredTier,
    bool IsInstalled = false);
