/*
 * Describes, for each capability id, the parameters a caller or settings UI can set: key, label,
 * input kind, default, help text and, for choice parameters, the allowed options. `For` builds
 * fresh parameter arrays on every call from a switch. Their option lists are shared static lists:
 * the language and rewrite lists are built when the class is first touched, and the speech,
 * detector and voice lists are built lazily from their catalogues on first read. `FindOption`
 * resolves a chosen value back to its option through `For`. `ApplyOption` then writes that value,
 * plus any companion args the option carries, into an argument dictionary. `PrimaryArg` names the
 * argument that receives the caller's own text.
 */
namespace GalteVex.V2.Capabilities;

using System;
using System.Collections.Generic;
using System.Linq;
using GalteVex.V2.Core.Speech;
using GalteVex.V2.SpeechRecognition;
using LT = GalteVex.V2.Core.Licensing.LicenseTier;

/// <summary>
/// ONE catalogue of every capability's parameters, with the choice lists
/// populated from the real model catalogues.
/// </summary>
public static class CapabilityParameters
{
    /// <summary>
    /// Every call allocates new arrays and parameter objects, so a caller can keep or reorder the
    /// result without affecting other callers. The option lists inside are the shared static lists,
    /// though. An unknown id yields an empty list rather than null, so callers can enumerate
    /// without a null check.
    /// </summary>
    public static IReadOnlyList<CapabilityParameter> For(string capabilityId)
    {
        // C# string switches compare exactly, so an id differing only in case falls through to the
        // default branch.
        switch (capabilityId)
        {
            case "text.translate":
                // The target list is `Languages`, which has no "auto" entry, because a translation
                // needs a concrete destination. The source list adds "auto" and defaults to it.
                // The model is free text, so it is not checked against any catalogue here.
                return new[]
                {
                    new CapabilityParameter("targetLanguage", "Translate to", CapabilityParameterKind.Choice,
                                            "en", Languages),
                    new CapabilityParameter("sourceLanguage", "From", CapabilityParameterKind.Choice,
                                            "auto", SourceLanguages),
                    new CapabilityParameter("model", "Translation model", CapabilityParameterKind.Text,
                                            help: "Blank uses the provider's active model. Otherwise a runtime/family/variant key.")
                };
            case "image.generate":
                // The model choice has no default, so a blank value means the provider's own
                // active model. Width, height and count defaults are strings like every other
                // default, and parsing them is left to the consumer.
                return new[]
                {
                    new CapabilityParameter("model", "Image model", CapabilityParameterKind.Choice,
                                            options: ImageModels,
                                            help: "Blank uses AI Image Generation's active model. " +
                                                  "Each model has its own best size and step count."),
                    new CapabilityParameter("negativePrompt", "Avoid", CapabilityParameterKind.Text),
                    new CapabilityParameter("width", "Width", CapabilityParameterKind.Number, defaultValue: "512"),
                    new CapabilityParameter("height", "Height", CapabilityParameterKind.Number, defaultValue: "512"),
                    // Blank on purpose: the chosen model supplies its own recommended step count.
                    new CapabilityParameter("steps", "Steps", CapabilityParameterKind.Number,
                                            help: "Blank uses the model's own default — distilled models need very few."),
                    new CapabilityParameter("count", "How many", CapabilityParameterKind.Number, defaultValue: "1"),
                    new CapabilityParameter("seed", "Seed", CapabilityParameterKind.Number,
                                            help: "Pin a seed to reproduce the same image; blank is random each run.")
                };
            case "speech.synthesize":
                // The voice default is read from the voice catalogue on each call, not cached.
                // Each voice option carries a "model" Extra, so applying it through `ApplyOption`
                // sets both "voice" and "model". Language defaults to "" even though "auto" is
                // offered. Speed is a Text parameter, so fractional rates such as 1.25 stay as
                // typed text.
                return new[]
                {
                    new CapabilityParameter("voice", "Voice", CapabilityParameterKind.Choice,
                                            defaultValue: GalteVex.V2.Voice.VoiceCatalog.Default.Voice,
                                            options: Voices,
                                            help: "Which synthetic voice speaks the text. Paid voices are listed " +
                                                  "but need a subscription."),
                    new CapabilityParameter("language", "Language", CapabilityParameterKind.Choice,
                                            defaultValue: "",
                                            options: SourceLanguages,
                                            help: "Blank follows the text's own language when the app knows it."),
                    new CapabilityParameter("speed", "Speed", CapabilityParameterKind.Text,
                                            defaultValue: "1.0",
                                            help: "Speaking rate: 1.0 is normal, 0.8 slower, 1.25 faster.")
                };
            case "speech.transcribe":
                // Reading `SpeechModels` here is what first builds the speech option list, on the
                // first transcribe lookup.
                return new[]
                {
                    new CapabilityParameter("model", "Recognition model", CapabilityParameterKind.Choice,
                                            options: SpeechModels,
                                            help: "Blank lets the provider pick a free multilingual model."),
                    new CapabilityParameter("language", "Spoken language", CapabilityParameterKind.Choice,
                                            defaultValue: "auto",
                                            options: SourceLanguages,
                                            help: "Auto-detect works for most dictation; pin a language for " +
                                                  "short or noisy clips.")
                };
            case "chat.answer":
                // Both parameters are free text with no defaults, so an empty system prompt and a
                // blank model are both valid.
                return new[]
                {
                    new CapabilityParameter("system", "System prompt", CapabilityParameterKind.Text,
                                            help: "Standing instructions for the answer — tone, role, output shape."),
                    new CapabilityParameter("model", "Chat model", CapabilityParameterKind.Text,
                                            help: "Blank uses the answering app's active model. Otherwise a " +
                                                  "runtime/family/variant key.")
                };
            case "text.rewrite":
                // The option detail tags each style as "action" or "tone". A free-text style typed
                // by the user is not among the options, so `FindOption` returns null for it, while
                // `ApplyOption` still writes it through.
                return new[]
                {
                    new CapabilityParameter("style", "Rewrite as", CapabilityParameterKind.Choice,
                                            defaultValue: "improve", options: RewriteStyles,
                                            help: "An action changes what the rewrite does; a tone changes its " +
                                                  "voice. AI Rewrite also accepts free text here (use the advanced args)."),
                    new CapabilityParameter("model", "Rewrite model", CapabilityParameterKind.Text,
                                            help: "Blank uses AI Rewrite's active model. Otherwise a runtime/family/variant key.")
                };
            // Both ids fall through to one shared branch, so they expose the same single
            // maxResults parameter with default "8".
            case "knowledge.search":
            case "data.query":
                return new[]
                {
                    new CapabilityParameter("maxResults", "Max results", CapabilityParameterKind.Number, defaultValue: "8",
                                            help: "1–100. Blank uses the provider's own default.")
                };
            case "data.import":
                // Only the File kind marks the path as a local file to pick; the listed extensions
                // are not enforced here.
                return new[]
                {
                    new CapabilityParameter("path", "Data file", CapabilityParameterKind.File,
                                            help: "An xlsx / csv / json / xml file on this machine."),
                    new CapabilityParameter("tableName", "Table name", CapabilityParameterKind.Text,
                                            help: "Single-table sources only; blank lets AI Database infer it. " +
                                                  "Multi-sheet files keep their sheet names.")
                };
            case "document.extract":
                // The Bool parameter has no default, so an unset value stays blank rather than
                // "false".
                return new[]
                {
                    new CapabilityParameter("path", "Document", CapabilityParameterKind.File,
                                            help: "A PDF, Office file or image on this machine. Blank when the " +
                                                  "caller sends the bytes instead."),
                    new CapabilityParameter("includeAnnotations", "Include annotations", CapabilityParameterKind.Bool,
                                            help: "Also return the document's saved highlights and notes " +
                                                  "(AI PDF Reader / AI Notepad).")
                };
            case "document.render":
                // A blank page means every page, per its label. The DPI default of 150 is the only
                // preset value.
                return new[]
                {
                    new CapabilityParameter("path", "Document", CapabilityParameterKind.File),
                    new CapabilityParameter("page", "Page (blank = all)", CapabilityParameterKind.Number),
                    new CapabilityParameter("dpi", "Resolution (DPI)", CapabilityParameterKind.Number, defaultValue: "150")
                };
            case "image.describe":
                // The image path and focus prompt have no defaults. Blank prompt and blank model
                // each fall back as their help text says.
                return new[]
                {
                    new CapabilityParameter("path", "Image", CapabilityParameterKind.File),
                    new CapabilityParameter("prompt", "Focus on", CapabilityParameterKind.Text,
                                            help: "What to look for — blank gives a general description."),
                    new CapabilityParameter("model", "Vision model", CapabilityParameterKind.Text,
                                            help: "Blank uses AI Image Tool's configured description model. " +
                                                  "Otherwise a runtime/family/variant key.")
                };
            case "image.detect":
                // Reading `DetectionModels` here triggers the lazy build of the detector list from
                // the vision catalogue.
                return new[]
                {
                    new CapabilityParameter("path", "Image", CapabilityParameterKind.File),
                    new CapabilityParameter("model", "Detector", CapabilityParameterKind.Choice,
                                            options: DetectionModels,
                                            help: "Blank uses AI Image Tool's configured detector."),
                    new CapabilityParameter("detectFaces", "Include faces (if enabled)", CapabilityParameterKind.Bool,
                                            help: "Honoured only when AI Image Tool's own face-recognition consent " +
                                                  "is on; objects only otherwise.")
                };
            default:
                // `Array.Empty` returns a cached zero-length array, so the unknown-id path
                // allocates nothing.
                return System.Array.Empty<CapabilityParameter>();
        }
    }

    /// <summary>The command's primary argument — what a consuming app's own text
    /// becomes. Null when the capability takes no text input at all (a file, or nothing).</summary>
    public static string? PrimaryArg(string capabilityId) => capabilityId switch
    {
        "text.translate" or
        "text.rewrite" or "speech.synthesize" => "text",
        "chat.answer" or "image.generate" => "prompt",
        "knowledge.search" or "data.query" => "query",
        "image.describe" or "image.detect" or
        "document.extract" or "document.render" or "speech.transcribe" => null,
        _ => "text"
    };

    /// <summary>
    /// The <see cref="CapabilityParameterOption"/> `capabilityId`'s parameter catalogue
    /// offers for `value` under `key`. Null when `value` isn't a listed option for that parameter.
    /// <para>
    /// Where several options share one value under the same key this narrows on
    /// <paramref name="currentArgs"/>: the first candidate whose <c>Extra</c> is a subset
    /// of the caller's current args wins, otherwise the first match.
    /// </para>
    /// </summary>
    public static CapabilityParameterOption? FindOption(string capabilityId, string key, string? value,
        IReadOnlyDictionary<string, string>? currentArgs = null)
    {
        // An empty or null value means "nothing chosen", and it returns before the catalogue is
        // even built.
        if (string.IsNullOrEmpty(value)) return null;
        // Only the first parameter with this key is considered. An unknown capability id or key
        // leaves `parameter` null.
        var parameter = For(capabilityId).FirstOrDefault(p => p.Key == key);
        var options = parameter?.Options;
        // Text, Number, File and Bool parameters carry no option list, so lookups on them always
        // end here with null.
        if (options is null) return null;
        // Matching is ordinal and case-sensitive, so "Auto" does not find the "auto" option.
        var matches = options.Where(o => string.Equals(o.Value, value, StringComparison.Ordinal)).ToList();
        if (matches.Count == 0) return null;
        // With one match there is nothing to narrow. Without `currentArgs` there is nothing to
        // narrow on, so the first listed match is taken.
        if (matches.Count == 1 || currentArgs is null) return matches[0];
        // An option with null Extra counts as matching, so it wins if listed before a more
        // specific sibling. Example: two voice options share voice "v1" with Extra model=A and
        // model=B. With currentArgs model=B, the A entry fails, because its Extra key is present
        // but its value differs, and the B entry is returned. If currentArgs lacks "model", both
        // fail and `matches[0]` is used.
        return matches.FirstOrDefault(o => o.Extra is null
            || o.Extra.All(kv => currentArgs.TryGetValue(kv.Key, out var current)
                && string.Equals(current, kv.Value, StringComparison.Ordinal)))
            ?? matches[0];
    }

    /// <summary>
    /// Writes `option`'s resolved args into `args`: `key = value` itself plus `option`'s
    /// own `Extra` entries. An empty/null <paramref name="value"/> drops `key` entirely
    /// rather than writing an empty string.
    /// </summary>
    public static void ApplyOption(IDictionary<string, string> args, string key,
        CapabilityParameterOption? option, string? value)
    {
        // A null dictionary throws at once instead of failing partway through the writes.
        ArgumentNullException.ThrowIfNull(args);
        // Clearing the value deletes the key rather than storing "", so consumers see the
        // parameter as unset and apply their own default. Extra keys written by an earlier option
        // are left in place here.
        if (string.IsNullOrEmpty(value)) { args.Remove(key); return; }
        // The value is written even when `option` is null, which lets free-text values outside the
        // list pass through.
        args[key] = value;
        if (option?.Extra is null) return;
        // Extra entries are written after the value and overwrite existing keys. Example: choosing
        // a voice writes args["voice"] = its id and then args["model"] = that entry's catalogue
        // key.
        foreach (var (extraKey, extraValue) in option.Extra) args[extraKey] = extraValue;
    }

    /// <summary>
    /// Static initializers run in textual order. This list must stay above `SourceLanguages`, whose
    /// initializer concatenates it; moving it below would leave it null when that runs.
    /// </summary>
    private static readonly IReadOnlyList<CapabilityParameterOption> Languages = CapabilityLanguageCatalog.All
        .Select(l => new CapabilityParameterOption(l.Code, l.DisplayName)).ToList();

    /// <summary>"Auto-detect" followed by every catalogued language.</summary>
    private static readonly IReadOnlyList<CapabilityParameterOption> SourceLanguages = new[] { new CapabilityParameterOption("auto", "Auto-detect") }
        .Concat(Languages).ToList();

    /// <summary>
    /// The property reads the Lazy on every access, so the list is built once, on first use. The
    /// default Lazy mode runs the factory on only one thread.
    /// </summary>
    private static IReadOnlyList<CapabilityParameterOption> SpeechModels => SpeechModelsLazy.Value;
    /// <summary>
    /// The detail combines language coverage with a download note. Example: a multilingual model
    /// needing a download gets "multilingual · downloads on first use". An English-only model
    /// already present gets "English only".
    /// </summary>
    private static readonly Lazy<IReadOnlyList<CapabilityParameterOption>> SpeechModelsLazy = new(() =>
        SpeechModelCatalog.Seed
            .Select(m => new CapabilityParameterOption(m.Key.ToString(), m.DisplayName,
                Detail(m.Multilingual ? "multilingual" : "English only", m.RequiresDownload ? "downloads on first use" : null),
                m.RequiredTier))
            .ToList());

    /// <summary>
    /// Option values are runtime/family/variant keys. Local models default to the ProMonthly tier
    /// unless given one. Cloud entries are always ProMonthly, and their detail is the size alone, with
    /// no download note.
    /// </summary>
    private static readonly IReadOnlyList<CapabilityParameterOption> ImageModels = new[]
    {
        Local("python-image/flux-schnell/default", "FLUX.1 [schnell] — local (Apache-2.0)", "1024×1024 · 4 steps", LT.Free),
        Local("python-image/flux2-klein/default", "FLUX.2 [klein] 4B — local, light (Apache-2.0)", "1024×1024 · 4 steps", LT.Free),
        Local("python-image/chroma/default", "Chroma — local, fully open (Apache-2.0)", "1024×1024 · 40 steps", LT.Free),
        Local("python-image/z-image-turbo/default", "Z-Image Turbo — local, fast (Apache-2.0)", "1024×1024 · 9 steps", LT.Free),
        Local("python-image/lumina2/default", "Lumina-Image 2.0 — local, lightest (Apache-2.0)", "1024×1024 · 50 steps", LT.Free),
        Local("python-image/qwen-image/default", "Qwen-Image — local, top quality (Apache-2.0)", "1024×1024 · 30 steps"),
        Local("python-image/hidream-i1/default", "HiDream-I1 — local (MIT)", "1024×1024 · 30 steps"),
        Local("python-image/cogview4/default", "CogView4-6B — local, bilingual EN/ZH (Apache-2.0)", "1024×1024 · 50 steps"),
        Local("python-image/auraflow/default", "AuraFlow v0.3 — local (Apache-2.0)", "1024×1024 · 50 steps"),
        Local("python-image/kandinsky3/default", "Kandinsky 3 — local (Apache-2.0)", "1024×1024 · 25 steps"),
        Local("python-image/omnigen2/default", "OmniGen2 — local, unified gen+edit (Apache-2.0)", "1024×1024 · 50 steps"),
        Local("python-image/qwen-image-controlnet/default", "Qwen-Image ControlNet — canny/depth (Apache-2.0)", "1024×1024 · 30 steps"),
        Cloud("cloud-openai/dall-e-3/default", "DALL·E 3 — OpenAI (cloud)", "1024×1024"),
        Cloud("cloud-openai/gpt-image-1/default", "GPT Image 1 — OpenAI (cloud)", "1024×1024"),
        Cloud("cloud-azure-openai/dall-e-3/default", "DALL·E 3 — Azure OpenAI (cloud)", "1024×1024"),
        Cloud("cloud-stability/core/default", "Stable Image Core — Stability AI (cloud)", "1024×1024"),
        Cloud("cloud-stability/sd3.5-large/default", "Stable Diffusion 3.5 Large — Stability AI (cloud)", "1024×1024"),
        Cloud("comfyui/local/default", "ComfyUI — local server", "512×512 · 20 steps"),
    };

    /// <summary>
    /// Local entries default to ProMonthly unless given a tier, and always carry the download note.
    /// Example: the FLUX.1 entry gets "1024×1024 · 4 steps · downloads on first use" with the Free
    /// tier.
    /// </summary>
    private static CapabilityParameterOption Local(string key, string label, string size, LT tier = LT.ProMonthly) =>
        new(key, label, Detail(size, "downloads on first use"), tier);

    /// <summary>
    /// The size string is passed through unchanged, without `Detail`. The ComfyUI server entry is
    /// also built here, so it too gets ProMonthly and no download note.
    /// </summary>
    private static CapabilityParameterOption Cloud(string key, string label, string size) =>
        new(key, label, size, LT.ProMonthly);

    /// <summary>
    /// Only Detect entries from the vision catalogue are offered as detectors.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<CapabilityParameterOption>> DetectionModelsLazy = new(() =>
        GalteVex.V2.Vision.VisionCatalog.Seed
            .Where(m => m.Task == GalteVex.V2.Vision.VisionTask.Detect)
            .Select(m => new CapabilityParameterOption(m.Key.ToString(), m.DisplayName,
                m.RequiresDownload ? "downloads on first use" : null, m.RequiredTier))
            .ToList());
    /// <summary>
    /// First access runs the Detect filter over the vision catalogue. A model that needs no
    /// download gets a null detail.
    /// </summary>
    private static IReadOnlyList<CapabilityParameterOption> DetectionModels => DetectionModelsLazy.Value;

    /// <summary>Joins the non-empty parts with " · ", or null when there's nothing
    /// to report at all.</summary>
    private static string? Detail(params string?[] parts)
    {
        // Null and empty parts are dropped before joining, so no stray " · " separators appear.
        // Example: ("1024×1024", null) gives "1024×1024".
        var joined = string.Join(" · ", parts.Where(p => !string.IsNullOrEmpty(p)));
        // When every part is empty, this returns null instead of "", so callers can treat the
        // absence of a detail uniformly.
        return joined.Length == 0 ? null : joined;
    }

    /// <summary>
    /// The voice list is built once, on first read, like the other lazy lists.
    /// </summary>
    private static IReadOnlyList<CapabilityParameterOption> Voices => VoicesLazy.Value;
    /// <summary>
    /// Entries with an empty voice id are skipped, because an empty value would be treated as
    /// "unset" by `FindOption` and `ApplyOption`. Each option's Extra records its catalogue key
    /// under "model", which is how `FindOption` tells apart voices sharing one id.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<CapabilityParameterOption>> VoicesLazy = new(() =>
        GalteVex.V2.Voice.VoiceCatalog.Seed
            .Where(v => !string.IsNullOrEmpty(v.Voice))
            .Select(v => new CapabilityParameterOption(v.Voice, v.DisplayName,
                VoiceDetail(v), v.RequiredTier,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["model"] = v.Key.ToString()
                }))
            .ToList());

    /// <summary>
    /// This builds a voice's detail from its locale and optional notes.
    /// </summary>
    private static string? VoiceDetail(GalteVex.V2.Voice.VoiceCatalogEntry voice)
    {
        // The locale goes first and may be null; the final filter drops it in that case.
        var parts = new List<string?> { voice.Locale };
        if (voice.RequiresDownload) parts.Add("downloads on first use");
        // Example: locale "en-US" with both flags set yields "en-US · downloads on first use ·
        // slow to generate".
        if (voice.IsSlow) parts.Add("slow to generate");
        // Unlike `Detail`, an entry with no locale and no flags yields "" rather than null.
        return string.Join(" · ", parts.Where(p => !string.IsNullOrEmpty(p)));
    }

    /// <summary>
    /// The list has ten action styles first, then ten tones. Each option's detail holds the action
    /// or tone group name, and no tier argument is passed.
    /// </summary>
    private static readonly IReadOnlyList<CapabilityParameterOption> RewriteStyles = new[]
    {
        new CapabilityParameterOption("improve", "Improve writing", "action"),
        new CapabilityParameterOption("simplify", "Simplify", "action"),
        new CapabilityParameterOption("shorten", "Make shorter", "action"),
        new CapabilityParameterOption("expand", "Expand", "action"),
        new CapabilityParameterOption("fix-grammar", "Fix spelling & grammar", "action"),
        new CapabilityParameterOption("paraphrase", "Paraphrase", "action"),
        new CapabilityParameterOption("professional", "Make professional", "action"),
        new CapabilityParameterOption("casual", "Make casual", "action"),
        new CapabilityParameterOption("persuasive", "Make persuasive", "action"),
        new CapabilityParameterOption("summarize", "Summarize", "action"),
        new CapabilityParameterOption("neutral", "Neutral", "tone"),
        new CapabilityParameterOption("friendly", "Friendly", "tone"),
        new CapabilityParameterOption("formal", "Formal", "tone"),
        new CapabilityParameterOption("confident", "Confident", "tone"),
        new CapabilityParameterOption("empathetic", "Empathetic", "tone"),
        new CapabilityParameterOption("enthusiastic", "Enthusiastic", "tone"),
        new CapabilityParameterOption("humorous", "Humorous", "tone"),
        new CapabilityParameterOption("sarcastic", "Sarcastic", "tone"),
        new CapabilityParameterOption("encouraging", "Encouraging", "tone"),
        new CapabilityParameterOption("informative", "Informative", "tone")
    };
}
