namespace GalteVex.V2.Training;

/// <summary>
/// Init-only, so it is fixed once the module builds it. The default autofill map ignores key case,
/// while a supplied map uses its own comparer.
/// </summary>
public sealed class TrainingOptions
{
    /// <summary>Supplies the lesson pack. Defaults to empty — the feature module supplies real content.</summary>
    public Func<LessonPack> LessonSource { get; init; } = () => new LessonPack();

    /// <summary>
    /// Maps manifest viewmodel keys → VM types, for autofill. The feature module supplies the map;
    /// the engine never hardcodes VM names.
    /// </summary>
    public IReadOnlyDictionary<string, Type> AutofillTargets { get; init; }
        = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Branding strings the cert header uses — supplied by the feature module.</summary>
    public TrainingBranding Branding { get; init; } = new();

    /// <summary>Settings keys the engine reads/writes — supplied by the feature module.</summary>
    public string ProgressSettingsKey { get; init; } = "help.completed_lessons";
    public string CertificateNameSettingsKey { get; init; } = "help.cert_name";
}

/// <summary>Branding configurable per feature module.</summary>
public sealed class TrainingBranding
{
    public string HeaderText { get; init; } = "AI SUITE";
    public string VerifyUrlBase { get; init; } = "https://registration.vendor.example/v1/certificates/";
}
