using System;
using System.Collections.Generic;
using System.Linq;
using GalteVex.V2.Core.Parameters;

namespace GalteVex.V2.Voice;

/// <summary>
/// Descriptor for a voice-cloning engine that can run entirely locally.
/// </summary>
/// <remarks>
/// Voice cloning here means the input speech isn't typed — it comes from an
/// input audio file (the "speaker reference"). These engines usually don't
/// implement <see cref="ITextToSpeechEngine"/>; they expose their own entry
/// points per runtime (C#, Python).
/// </remarks>
public sealed record VoiceCloneEngine(
    string Id,
    string DisplayName,
    string Description,
    long ApproxBytes,
    IReadOnlyList<string> PipRequirements,
    bool RequiresPro = true,
    /// <summary>
    /// Python packages that must be installed with an explicit
    /// <c>--extra-index-url</c> (i.e. the CUDA-enabled <c>torch</c>/<c>torchaudio</c> wheels)
    /// before the editable install of the engine package itself. These need the
    /// extra-index flag, which a requirements file can't express without making the
    /// rest of the package list unresolvable; so the installer handles them with its
    /// own hardcoded command. Null/empty for CPU-only engines.
    /// </summary>
    IReadOnlyList<string> GpuTorch = null!,
    string GpuTorchIndexUrl = null!,
    /// <summary>
    /// Python version for the engine's dedicated conda environment (null when not pinned).
    /// Some engines publish wheels only as far back as
    /// cp311/cp312, so their env must be pinned lower even on a 3.12-default app venv.
    /// </summary>
    string PythonVersion = null!,
    /// <summary>
    /// Packages installed via <c>conda install -y -n &lt;env&gt;</c> rather than pip,
    /// each bared to its package name. Packages on PyPI with a broken
    /// <c>Requires-Dist: nvidia-*</c> can't be installed by pip on Windows (pip parses
    /// the hyphenated names oddly and fails); conda-forge ships the same libraries with
    /// properly-cased names we reference by installing from a local channel. Requires
    /// conda-pack (which bundles conda); conda creates a fresh env under xtts-envs\&lt;engine&gt;
    /// from these packages instead of the app's stock GalteVex.V2.Installer env.
    /// </summary>
    IReadOnlyList<string> CondaPackages = null!,
    /// <summary>
    /// Conda-forge packages installed in the engine's dedicated conda env AFTER the
    /// main CondaPackages install run, each bared to its package name. Only reached
    /// when CondaPackages is non-empty (the conda category as a whole is the trigger).
    /// Unlike PipRequirements, no broken-metadata filter applies here, purely a passthrough
    /// to <c>conda install -y &lt;pkg&gt;</c> after the base conda install. Per-set failures during
    /// the extras pass are absorbed instead of aborting the install, so a genuinely-missing
    /// conda-forge package (oddly-named) won't spoil an otherwise-good env.
    /// </summary>
    IReadOnlyList<string> CondaPostInstall = null!,
    /// <summary>
    /// If set, also install this pip spec in the engine's dedicated conda env, after
    /// --no-deps (spaCy's language model).
    /// </summary>
    string EditableGitInstall = null!,
    /// <summary>
    /// Per-engine tunables surfaced as a modal on the Models page while the engine's
    /// single shared runtime is free ("while nothing is running, you can adjust").
    /// Out-of-the-box defaults apply when null.
    /// </summary>
    IReadOnlyList<TunableParameter> Parameters = null!,
    /// <summary>
    /// Minimum GPU VRAM (GB) the engine's default checkpoint needs to load and run on CUDA,
    /// surfaced as a compatibility badge beside the Install count next to the Use control (the same one that shows Total-GB). Null = no specific requirement (default).
    /// </summary>
    int? MinVramGb = null,
    /// <summary>
    /// Extra pins re-applied by the install helper AFTER the editable install, each
    /// "package" (newest) or "package==X.Y.Z" (exact), only on upgrade rows.
    /// A compound requirement inside PipRequirements (e.g. "faster-qwen3-tts @ git";
    /// pip would upgrade the bare name it pulls back to latest, ignoring the constraint line,
    /// because compound requirements and --constraint do not mix on upgrade), or a transitive
    /// pin pip's resolver would otherwise override.
    /// </summary>
    IReadOnlyList<string> EditablePins = null!,
    /// <summary>
    /// When true, install the editable engine package without pip build isolation,
    /// i.e. pip's --no-build-isolation flag. Needed by engines whose
    /// setup.py runs at metadata-generation time (indextts's setup.py imports the
    /// package's own modules via the helpers that outline/cpp_utils files define).
    /// Under pip's default isolation, pip builds the setup.py in a throwaway build env
    /// that has NONE of the parent env's packages installed, so the import fails with
    /// ModuleNotFoundError. --no-build-isolation uses the already-prepared parent env
    /// (with its pins and --no-deps swap) instead.
    /// </summary>
    bool EditableBuildIsolation = false)
{
    /// <summary>
    /// The catalog's spelling (<see cref="VoiceCloneEngines"/>), mapped onto the record's names;
    /// what the record has no place for is kept in the init properties below.
    /// </summary>
    public VoiceCloneEngine(string id, string displayName, string description, long sizeBytes,
        IReadOnlyList<string> pipPackages, bool torchTextPinned, IReadOnlyList<string>? torchPinPackages = null,
        string? torchIndexUrl = null, IReadOnlyList<string>? condaPackages = null,
        IReadOnlyList<string>? pythonPostInstall = null, string? sourcePackage = null,
        IReadOnlyList<TunableParameter>? parameters = null, int? vramMinGb = null,
        IReadOnlyList<string>? unsupportedPackages = null, bool requiresCuda = false)
        : this(id, displayName, description, sizeBytes, pipPackages, GpuTorch: torchPinPackages!,
            GpuTorchIndexUrl: torchIndexUrl!, CondaPackages: condaPackages!, EditableGitInstall: sourcePackage!,
            Parameters: parameters!, MinVramGb: vramMinGb)
    {
        TorchTextPinned = torchTextPinned;
        PythonPostInstall = pythonPostInstall;
        UnsupportedPackages = unsupportedPackages;
        RequiresCuda = requiresCuda;
    }

    /// <summary>True when torch is pinned together with its text packages.</summary>
    public bool TorchTextPinned { get; init; }

    /// <summary>Python commands run in the engine's env after install (e.g. <c>-m unidic download</c>).</summary>
    public IReadOnlyList<string>? PythonPostInstall { get; init; }

    /// <summary>Packages known not to install with this engine.</summary>
    public IReadOnlyList<string>? UnsupportedPackages { get; init; }

    /// <summary>True when the engine runs only on a CUDA GPU.</summary>
    public bool RequiresCuda { get; init; }

    /// <summary>Settings scope: <c>voiceclone/&lt;Id&gt;</c>.</summary>
    public string ParameterScope => "voiceclone/" + Id;

    /// <summary>Whether this engine has a model-specific VRAM requirement (drives the compatibility badge).</summary>
    public bool HasVramRequirement => MinVramGb is > 0;

    /// <summary>Badge text for the VRAM requirement; empty when there is none.</summary>
    public string VramBadge => MinVramGb is { } gb ? $"{gb} GB+" : "";

    /// <summary>
    /// True when this engine's dedicated env can't install with pip alone. GalteVex.V2.Installer is
    /// pip-only, so it hands such engines to the AI server's own installer instead.
    /// That is the case on a Windows host when a requirement is a git+ URL and the
    /// engine has no <see cref="CondaPackages"/>; conda-resolved engines are exempt.
    /// </summary>
    public bool NeedsAiServerOnWindows =>
        OperatingSystem.IsWindows()
        && (CondaPackages is null or { Count: 0 })
        && PipRequirements.Any(r => r.Contains("git+", StringComparison.OrdinalIgnoreCase));

}
