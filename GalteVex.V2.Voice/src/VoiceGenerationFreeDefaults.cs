using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Licensing;

namespace GalteVex.V2.Voice;

/// <summary>Voice generation (TTS) feature free defaults: the models that stay
/// usable when the voice feature isn't entitled. Currently Piper
/// <c>en_US / ljspeech</c>.</summary>
public static class VoiceGenerationFreeDefaults
{
    /// <summary>Free model keys for the voice feature.</summary>
    public static readonly IReadOnlyList<ModelKey> FreeModels =
    [
        new ModelKey("piper", "en_US", "ljspeech")
    ];
}

/// <summary>Free-model policy for voice: the static free keys plus an optional
/// clone key held in <see cref="FreeClone"/>.</summary>
public sealed class VoiceGenerationFreeModelPolicy : IFreeModelPolicy
{
    /// <summary>
    /// Copied once at construction, so later changes to the caller's sequence are not seen;
    /// duplicates collapse under ModelKey equality.
    /// </summary>
    private readonly HashSet<ModelKey> _static;
    /// <summary>
    /// Held as an object reference so a single volatile write swaps the clone key whole; a reader
    /// on another thread sees either the old key or the new one.
    /// </summary>
    private volatile object? _freeClone;

    public VoiceGenerationFreeModelPolicy(IEnumerable<ModelKey> staticFree)
    {
        // Enumerates the input immediately; an empty sequence leaves only the clone key able to
        // count as free.
        _static = [.. staticFree];
    }

    /// <summary>Free clone key, or <c>null</c> while no clone is engaged.</summary>
    public ModelKey? FreeClone
    {
        // A null or empty field reads back as null.
        get => _freeClone as ModelKey?;
        // Assigning null ends the clone's free status; the next IsFree call sees the change.
        set => _freeClone = value;
    }

    public bool IsFree(ModelKey key)
    {
        // The field is read once into c, so a concurrent change of FreeClone cannot split the null
        // check from the comparison.
        return _static.Contains(key) || _freeClone is ModelKey c && c == key;
    }
}

/// <summary>Which backend the free Voice generation model runs on, keyed off
/// the host: under the macOS app sandbox, or when <c>GALTEVEX_PIPER_ONNX</c>
/// is <c>1</c>, Piper runs in-process through ONNX Runtime; everywhere else
/// the subprocess path remains.</summary>
public static class VoiceRuntimePolicy
{
    /// <summary>True to generate Piper voice in-process through ONNX Runtime instead of the subprocess Piper/Python paths.</summary>
    public static bool PreferInProcessPiper =>
        GalteVex.V2.Core.Platform.AppSandbox.IsMacSandboxed ||
        string.Equals(
            System.Environment.GetEnvironmentVariable("GALTEVEX_PIPER_ONNX"), "1",
            System.StringComparison.Ordinal);
}

/// <summary>Synthesis-path inclusion toggles for Voice generation: which
/// renderer paths the catalog may offer.</summary>
public sealed class VoiceSynthesisOptions
{
    /// <summary>True to include the Piper subprocess renderer (excluded when Piper runs in-process).</summary>
    public bool IncludePiperSubprocess { get; init; } = !VoiceRuntimePolicy.PreferInProcessPiper;

    /// <summary>True to include cloud synthesis paths.</summary>
    public bool IncludeCloud { get; init; } = true;

    /// <summary>True to include the Python bridge.</summary>
    public bool IncludePython { get; init; } = true;

    /// <summary>True to include local voice-clone engines.</summary>
    public bool IncludeClone { get; init; } = true;

    /// <summary>True to include the on-device clone store path.</summary>
    public bool IncludeCloneStore { get; init; } = true;
}
