using GalteVex.V2.Core.Parameters;

namespace GalteVex.V2.Voice;

/// <summary>
/// Catalog of the <b>local voice-cloning families</b> GalteVex integrates — the
/// RVC / VibeVoice equivalents for voice cloning (clone a voice from a short
/// reference clip, then synthesize text in it). Each is open-weight and runs in
/// its own venv, so the engine stays out of the C# build.
/// </summary>
public static class VoiceCloneEngines
{
    /// <summary>
    /// Ids are matched case-insensitively by Find, so two ids differing only in letter case would
    /// make the later engine in All unreachable.
    /// </summary>
    public const string ChatterboxId = "chatterbox";
    public const string OpenVoiceId = "openvoice";
    public const string ZonosId = "zonos";
    public const string MetaVoiceId = "metavoice";
    /// <summary>
    /// This value is also the first pip package of StyleTts2, so changing the id changes what gets
    /// installed.
    /// </summary>
    public const string StyleTts2Id = "styletts2";
    public const string IndexTts2Id = "indextts";
    /// <summary>
    /// This value is also the first pip package of VoxCpm2, so renaming the id changes the
    /// installed package as well.
    /// </summary>
    public const string VoxCpm2Id = "voxcpm";

    /// <summary>Chatterbox (Resemble AI) — MIT, zero-shot clone from ~10 s, expressive, CPU-viable.</summary>
    public static readonly VoiceCloneEngine Chatterbox = new(
        id: ChatterboxId,
        displayName: "Chatterbox (Resemble AI)",
        description: "MIT-licensed zero-shot clone from a ~10 s clip. Expressive, high quality, CPU-viable.",
        sizeBytes: 1_100_000_000,
        pipPackages: ["chatterbox-tts", "soundfile", "huggingface_hub", "setuptools<81"],
        torchTextPinned: true,
        torchPinPackages: ["torch==2.6.0", "torchaudio==2.6.0"]);

    /// <summary>OpenVoice v2 (MIT) — tone-colour transfer over a base speaker, MyShell.</summary>
    public static readonly VoiceCloneEngine OpenVoice = new(
        id: OpenVoiceId,
        displayName: "OpenVoice v2",
        description: "MIT-licensed. Applies the reference's tone colour over a base speaker. Fast, flexible across languages.",
        sizeBytes: 1_200_000_000,
        pipPackages: ["git+https://github.com/myshell-ai/OpenVoice.git", "git+https://github.com/myshell-ai/MeloTTS.git", "soundfile", "huggingface_hub"],
        torchTextPinned: true,
        condaPackages: ["python=3.9", "av=10", "ffmpeg", "pip", "setuptools<81", "wheel", "cython"],
        pythonPostInstall: ["-m unidic download"]);

    /// <summary>Zonos v0.1 (Zyphra, Apache-2.0) — multilingual zero-shot clone, 44 kHz,
    /// real clone (~3.4 GB verified). GPU-recommended; first use downloads the model.</summary>
    /// <remarks>Zonos currently fails at import on torch 2.7 (<c>AttributeError: module 'torch'
    /// has no attribute 'int1'</c>), so it is pinned to the torch 2.6 the other engines use.</remarks>
    public static readonly VoiceCloneEngine Zonos = new(
        id: ZonosId,
        displayName: "Zonos v0.1 (Zyphra)",
        description: "Apache-2.0. Multilingual zero-shot clone, 44 kHz output — a true voice clone (recommended for fidelity). GPU recommended; first use downloads ~4 GB.",
        sizeBytes: 3_400_000_000,
        pipPackages: ["phonemizer", "espeakng_loader", "soundfile", "huggingface_hub", "setuptools<81"],
        torchTextPinned: false,
        torchPinPackages: ["torch==2.6.0", "torchaudio==2.6.0"],
        condaPackages: ["python=3.10", "ffmpeg", "pip", "setuptools<81", "wheel"],
        sourcePackage: "git+https://github.com/Zyphra/Zonos.git#egg=zonos",
        parameters:
        [
            TunableParameter.Number("max_seconds", "Max length per sentence", 30, 5, 60, 5, "s", "Caps how long each sentence may speak. Raise for very long sentences; lower for speed.", supported: true),
            TunableParameter.Number("cfg_scale", "Text adherence", 2.0, 1.1, 5.0, 0.1, null, "Higher sticks closer to the text (clearer words); lower is more natural but may wander.", supported: true),
            TunableParameter.Number("speaking_rate", "Speaking rate", 15, 5, 35, 1, null, "Phonemes per minute — about 15 is normal, higher is faster speech.", supported: true),
            TunableParameter.Number("pitch_std", "Expressiveness", 20, 0, 150, 5, null, "Pitch variation: low is flat/calm, high is more expressive intonation.", supported: true),
            TunableParameter.Number("min_p", "Variety", 0.1, 0.0, 0.5, 0.05, null, "Sampling randomness — higher gives more varied delivery between runs.", supported: true)
        ]);

    /// <summary>MetaVoice-1B — Apache-2.0 zero-shot clone from ~30 s. GPU-only (12 GB+ VRAM).</summary>
    /// <remarks>Pins cu121 torch; <c>av==12.0.0</c> and the CUDA-built xformers are listed as
    /// unsupported packages.</remarks>
    public static readonly VoiceCloneEngine MetaVoice = new(
        id: MetaVoiceId,
        displayName: "MetaVoice-1B (GPU, 12 GB+)",
        description: "Apache-2.0 zero-shot clone from a ~30 s reference. Highest fidelity, but REQUIRES a CUDA GPU with >=12 GB VRAM (won't fit 8 GB) and a large first-use download. Best on a desktop GPU.",
        sizeBytes: 8_000_000_000,
        pipPackages: ["soundfile", "huggingface_hub", "setuptools<81"],
        torchTextPinned: true,
        torchPinPackages: ["torch==2.1.0", "torchaudio==2.1.0"],
        torchIndexUrl: "https://download.pytorch.org/whl/cu121",
        condaPackages: ["python=3.11", "ffmpeg", "pip", "setuptools<81", "wheel"],
        sourcePackage: "git+https://github.com/metavoiceio/metavoice-src.git#egg=fam",
        parameters: null,
        vramMinGb: 12,
        unsupportedPackages: ["av==12.0.0", "xformers==0.0.22.post7"],
        requiresCuda: true);

    /// <summary>StyleTTS 2 (MIT, English) — style-transfer zero-shot clone at 24 kHz;
    /// the lightest real clone here (~780 MB verified), CPU-viable.</summary>
    public static readonly VoiceCloneEngine StyleTts2 = new(
        id: StyleTts2Id,
        displayName: "StyleTTS 2",
        description: "MIT, English. Lightweight zero-shot clone at 24 kHz — runs on CPU or a modest GPU. First use downloads ~750 MB.",
        sizeBytes: 780_000_000,
        pipPackages: [StyleTts2Id, "soundfile", "numpy", "huggingface_hub"],
        torchTextPinned: true,
        torchPinPackages: ["torch==2.6.0", "torchaudio==2.6.0"],
        condaPackages: ["python=3.11", "ffmpeg", "pip", "setuptools<81", "wheel", "cython"],
        parameters:
        [
            TunableParameter.Number("alpha", "Timbre match", 0.3, 0.0, 1.0, 0.1, null, "How strongly the voice timbre follows the reference (higher = closer to the reference).", supported: true),
            TunableParameter.Number("beta", "Prosody match", 0.7, 0.0, 1.0, 0.1, null, "How strongly the rhythm/intonation follows the reference.", supported: true),
            TunableParameter.Number("diffusion_steps", "Quality steps", 5, 3, 20, 1, null, "More steps = smoother quality but slower.", supported: true)
        ]);

    /// <summary>IndexTTS-2 (Apache-2.0) — industrial zero-shot clone, single reference
    /// clip, no transcript needed (~5 GB verified). GPU-recommended.</summary>
    public static readonly VoiceCloneEngine IndexTts2 = new(
        id: IndexTts2Id,
        displayName: "IndexTTS-2",
        description: "Apache-2.0. High-fidelity zero-shot clone from a single reference clip (no transcript). Requires a CUDA GPU; first use downloads ~5 GB.",
        sizeBytes: 5_000_000_000,
        pipPackages: ["soundfile", "numpy", "huggingface_hub", "omegaconf>=2.3", "protobuf<3.21", "setuptools<81"],
        torchTextPinned: true,
        torchPinPackages: ["torch==2.6.0", "torchaudio==2.6.0"],
        condaPackages: ["python=3.11", "ffmpeg", "pip", "setuptools<81", "wheel"],
        sourcePackage: "git+https://github.com/index-tts/index-tts#egg=indextts");

    /// <summary>VoxCPM-2 (Apache-2.0 per the model card, multilingual) — 2B
    /// zero-shot clone at 48 kHz (~6 GB verified). GPU-recommended.</summary>
    public static readonly VoiceCloneEngine VoxCpm2 = new(
        id: VoxCpm2Id,
        displayName: "VoxCPM-2 (GPU, 8 GB+)",
        description: "Apache-2.0 (per the model card), multilingual. 2B zero-shot clone at 48 kHz. Requires a CUDA GPU with about 8 GB VRAM; first use downloads ~6 GB.",
        sizeBytes: 6_000_000_000,
        pipPackages: [VoxCpm2Id, "soundfile", "numpy", "huggingface_hub", "setuptools<81"],
        torchTextPinned: true,
        torchPinPackages: ["torch==2.6.0", "torchaudio==2.6.0"],
        condaPackages: ["python=3.11", "ffmpeg", "pip", "setuptools<81", "wheel"],
        parameters:
        [
            TunableParameter.Number("cfg_value", "Text adherence", 2.0, 1.0, 4.0, 0.1, null, "Higher sticks closer to the text; lower is more natural but may wander.", supported: true),
            TunableParameter.Number("inference_timesteps", "Quality steps", 10, 4, 30, 1, null, "More steps = higher quality but slower.", supported: true)
        ],
        vramMinGb: 8);

    /// <summary>All known clone engines, in display order.</summary>
    public static IReadOnlyList<VoiceCloneEngine> All { get; } =
        [Zonos, Chatterbox, OpenVoice, StyleTts2, IndexTts2, VoxCpm2, MetaVoice];

    /// <summary>Default family — Chatterbox, the recommended first pick.</summary>
    public static VoiceCloneEngine Default => Chatterbox;

    /// <summary>
    /// Returns the first engine in All order whose Id matches ignoring case; a null or unknown id
    /// gives null rather than Default, so callers choose their own fallback.
    /// </summary>
    public static VoiceCloneEngine? Find(string? id) =>
        All.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));
}
