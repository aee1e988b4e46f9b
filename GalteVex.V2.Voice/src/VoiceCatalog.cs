using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Licensing;

namespace GalteVex.V2.Voice;

/// <summary>Central registry for the TTS catalog: runtime ids and the built-in seed catalog.</summary>
public static class VoiceCatalog
{
    /// <summary>iOS Apple voices — on-device, always Free, no download, no byte size.</summary>
    private static readonly VoiceCatalogEntry[] AppleVoices =
    {
        new(new ModelKey("apple", "en-US", "samantha"), "com.apple.voice.compact.en-US.Samantha", "Samantha — English (US), on-device", "en-US", "female", AppleRuntime, LicenseTier.Free, false, null),
        new(new ModelKey("apple", "en-GB", "daniel"), "com.apple.voice.compact.en-GB.Daniel", "Daniel — English (UK), on-device", "en-GB", "male", AppleRuntime, LicenseTier.Free, false, null),
        new(new ModelKey("apple", "en-AU", "karen"), "com.apple.voice.compact.en-AU.Karen", "Karen — English (AU), on-device", "en-AU", "female", AppleRuntime, LicenseTier.Free, false, null),
    };

    public const string PiperRuntime = "piper";
    public const string CloudOpenAiRuntime = "cloud-openai";
    public const string PythonTtsRuntime = "python-tts";
    public const string VoiceCloneRuntime = "voice-clone";
    public const string AppleRuntime = "apple";

    /// <summary>
    /// Lazy with the default thread-safe mode, so concurrent first reads of Seed build the list
    /// once and all see the same instance.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<VoiceCatalogEntry>> _seed = new(BuildSeed);

    /// <summary>The built-in catalog, built once on first use.
    /// Platform-branched: iOS shows Apple (on-device) voices plus the cloud voices only; other platforms show the local Piper set followed by the desktop seed.
    /// Orpheus (the GPU voice) is included on Linux only.</summary>
    private static IReadOnlyList<VoiceCatalogEntry> BuildSeed()
    {
        // Order matters: Default takes index 0, so the Free voice for each platform has to be
        // added first.
        var entries = new List<VoiceCatalogEntry>();
        if (OperatingSystem.IsIOS())
        {
            entries.AddRange(AppleVoices);  // platform-native, on-device on iOS
            // iOS keeps only the cloud entries from DesktopSeed; local Python and Piper voices are
            // never offered there.
            entries.AddRange(DesktopSeed.Where(v => string.Equals(v.Key.RuntimeId, CloudOpenAiRuntime, StringComparison.OrdinalIgnoreCase)));
        }
        else
        {
            // Piper voices come before DesktopSeed so ljspeech, the first curated entry, becomes
            // the default off iOS.
            entries.AddRange(PiperVoices());
            // Linux keeps every desktop entry; on other systems only the four Orpheus voices are
            // dropped.
            entries.AddRange(DesktopSeed.Where(v => OperatingSystem.IsLinux() || !IsOrpheus(v)));  // Orpheus is Linux-only (excluded from Windows/macOS)
        }
        return entries;
    }

    /// <summary>
    /// Orpheus is recognised by runtime plus model id, so a new python-tts voice under "orpheus" is
    /// filtered the same way.
    /// </summary>
    private static bool IsOrpheus(VoiceCatalogEntry v) =>
        string.Equals(v.Key.RuntimeId, PythonTtsRuntime, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(v.Key.ModelId, "orpheus", StringComparison.OrdinalIgnoreCase);

    /// <summary>The local Piper catalog from the curated PiperVoiceCatalog list — the Free English default (ljspeech) first, then the rest as Pro.</summary>
    private static IEnumerable<VoiceCatalogEntry> PiperVoices() => PiperVoiceCatalog.All.Select(v =>
        new VoiceCatalogEntry(new ModelKey(PiperRuntime, v.Code, v.Name), v.Name, v.DisplayName, v.Locale, v.Gender, PiperRuntime,
            PiperVoiceCatalog.IsFree(v.Code, v.Name) ? LicenseTier.Free : LicenseTier.ProMonthly, !PiperVoiceCatalog.IsFree(v.Code, v.Name), 63000000L));

    /// <summary>
    /// All Orpheus voices share one ModelKey and one download of about 8 GB; the voice string tells
    /// them apart.
    /// </summary>
    private static VoiceCatalogEntry OrpheusVoice(string voice, string display, string gender) =>
        new(new ModelKey(PythonTtsRuntime, "orpheus", "default"), voice, display, "en-US", gender, PythonTtsRuntime, LicenseTier.ProMonthly, true, 8000000000L);

    /// <summary>
    /// Parler voices likewise share one model of about 900 MB, differing only by the voice
    /// description.
    /// </summary>
    private static VoiceCatalogEntry ParlerVoice(string voice, string display, string gender) =>
        new(new ModelKey(PythonTtsRuntime, "parler", "default"), voice, display, "en-US", gender, PythonTtsRuntime, LicenseTier.ProMonthly, true, 900000000L);

    /// <summary>
    /// Cloud voices need no download, so the size is null; the key's model is the OpenAI model id
    /// such as "tts-1".
    /// </summary>
    private static VoiceCatalogEntry CloudVoice(string model, string voice, string display, string gender) =>
        new(new ModelKey(CloudOpenAiRuntime, model, "default"), voice, display, "en-US", gender, CloudOpenAiRuntime, LicenseTier.ProMonthly, false, null);

    /// All Pro: Kokoro presets, Parler (3 descriptions), Orpheus (GPU) and the OpenAI cloud voices.
    private static readonly VoiceCatalogEntry[] DesktopSeed =
    {
        new(new ModelKey(PythonTtsRuntime, "kokoro", "default"), "af_heart", "Heart — Kokoro (English, US), local", "en-US", "female", PythonTtsRuntime, LicenseTier.ProMonthly, true, 330000000L),
        new(new ModelKey(PythonTtsRuntime, "kokoro", "default"), "am_michael", "Michael — Kokoro (English, US), local", "en-US", "male", PythonTtsRuntime, LicenseTier.ProMonthly, true, 330000000L),
        new(new ModelKey(PythonTtsRuntime, "kokoro", "default"), "bf_emma", "Emma — Kokoro (English, UK), local", "en-GB", "female", PythonTtsRuntime, LicenseTier.ProMonthly, true, 330000000L),
        ParlerVoice("female-warm", "Warm female — Parler-TTS, local", "female"),
        ParlerVoice("male-calm", "Calm male — Parler-TTS, local", "male"),
        ParlerVoice("female-news", "Newsreader female — Parler-TTS, local", "female"),
        OrpheusVoice("tara", "Tara — Orpheus (GPU), local", "female"),
        OrpheusVoice("leo", "Leo — Orpheus (GPU), local", "male"),
        OrpheusVoice("dan", "Dan — Orpheus (GPU), local", "male"),
        OrpheusVoice("mia", "Mia — Orpheus (GPU), local", "female"),
        CloudVoice("tts-1", "alloy", "Alloy — OpenAI tts-1", "female"),
        CloudVoice("tts-1", "echo", "Echo — OpenAI tts-1", "male"),
        CloudVoice("tts-1", "fable", "Fable — OpenAI tts-1", "neutral"),
        CloudVoice("tts-1", "onyx", "Onyx — OpenAI tts-1", "male"),
        CloudVoice("tts-1", "nova", "Nova — OpenAI tts-1", "female"),
        CloudVoice("tts-1", "shimmer", "Shimmer — OpenAI tts-1", "female"),
        CloudVoice("tts-1-hd", "alloy", "Alloy — OpenAI tts-1-hd (high quality)", "female"),
        CloudVoice("tts-1-hd", "nova", "Nova — OpenAI tts-1-hd (high quality)", "female"),
    };

    /// <summary>
    /// Seed is never empty on either branch, so Default's index 0 cannot fail.
    /// </summary>
    public static IReadOnlyList<VoiceCatalogEntry> Seed => _seed.Value;

    /// The default voice: the first seed entry in catalog order — Apple Samantha on iOS, the Free Piper LJ voice elsewhere.
    public static VoiceCatalogEntry Default => Seed[0];

    /// Cloned voices show their engine in the voice name.
    public static VoiceCatalogEntry ToCloneEntry(VoiceClone clone)
    {
        // An engine not found leaves eng null: the name falls back to the raw engine id and the
        // download size becomes null.
        var eng = VoiceCloneEngines.Find(clone.Engine);
        return new VoiceCatalogEntry(new ModelKey(VoiceCloneRuntime, clone.Engine, clone.Id), clone.Id,
            clone.Name + " — cloned (" + (eng?.DisplayName ?? clone.Engine) + ")", clone.Locale, "", VoiceCloneRuntime, LicenseTier.ProMonthly, true, eng?.ApproxBytes);
    }
}
