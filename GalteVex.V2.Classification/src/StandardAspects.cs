namespace GalteVex.V2.Classification;

/// <summary>
/// The shared vocabulary: the CORE subject/entity/date/place/language aspects, plus IMAGE-specific
/// extras that combine in via <see cref="ImageSchema"/> without forking the core aspects.
/// </summary>
public static class StandardAspects
{
    /// <summary>
    /// Aspect keys are stored and looked up by these exact strings; renaming one orphans existing
    /// classifications.
    /// </summary>
    public const string Subject = "subject";
    public const string Entities = "entities";
    public const string Date = "date";
    public const string Place = "place";
    public const string Language = "language";

    // --- IMAGE-specific aspect keys (never part of the core TEXT aspect set above) ---
    public const string Scene = "scene";
    /// <summary>
    /// The option lists of the closed aspects below are covered by ImageSchemaVersion and must
    /// change together with it.
    /// </summary>
    public const string Colors = "colors";
    public const string Objects = "objects";
    public const string TextAmount = "text-amount";
    public const string PeopleCount = "people-count";

    /// <summary>Schema version of the image vocabulary. Bump on any change to a closed aspect below.</summary>
    public const int ImageSchemaVersion = 1;

    /// <summary>
    /// Open text aspects carry an empty option list; the last string is the instruction describing
    /// what to fill in.
    /// </summary>
    public static readonly IReadOnlyList<ClassificationAspect> Core =
    [
        new(Subject, "Subject / topics", AspectKind.OpenText, [],
            "The main topics/keywords the item is about (3-8 concise lowercase keywords)."),
        new(Entities, "Named entities", AspectKind.OpenText, [],
            "Named people, organizations, brands/products or places shown or mentioned. NOT face identities."),
        new(Date, "Date(s)", AspectKind.Dates, [],
            "Relevant date(s) the content depicts or refers to."),
        new(Place, "Place / setting", AspectKind.OpenText, [],
            "The location or setting (city, country, venue, or a described setting)."),
        new(Language, "Language", AspectKind.OpenText, [],
            "Language(s) of any text present (BCP-47 or plain name); empty if no text."),
    ];

    /// <summary>
    /// SingleSelect aspects take exactly one listed value; Colors is MultiSelect and its
    /// description asks for one to three.
    /// </summary>
    public static readonly IReadOnlyList<ClassificationAspect> Images =
    [
        new(Scene, "Scene", AspectKind.SingleSelect,
            ["Indoor", "Outdoor-Nature", "Outdoor-Urban", "Document-Scan", "Screenshot", "Diagram-Chart",
                "Product", "Food", "Artwork", "Event", "Other"],
            "The overall kind of scene the photo depicts."),
        new(Colors, "Dominant colours", AspectKind.MultiSelect,
            ["Black", "White", "Gray", "Red", "Orange", "Yellow", "Green", "Blue", "Purple", "Pink", "Brown"],
            "The one to three most dominant colours."),
        new(Objects, "Depicted objects", AspectKind.OpenText, [],
            "Salient objects/subjects visible in the image (concise lowercase nouns)."),
        new(TextAmount, "Text present", AspectKind.SingleSelect,
            ["None", "Some", "Heavy"],
            "How much readable text the image contains."),
        new(PeopleCount, "People (count only)", AspectKind.SingleSelect,
            ["None", "One", "Few", "Crowd"],
            "How many people appear — a COUNT only, never identities (face identity is a separate opt-in feature)."),
    ];

    /// <summary>
    /// The image category schema: <see cref="Core"/> + <see cref="Images"/> in one schema.
    /// </summary>
    public static AspectSchema ImageSchema { get; } = new(
        Core.Concat(Images).ToList());
}
