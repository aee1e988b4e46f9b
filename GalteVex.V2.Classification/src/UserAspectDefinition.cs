using GalteVex.V2.Core;

namespace GalteVex.V2.Classification;

/// <summary>
/// Describes an aspect defined by the user for a particular media kind.
/// </summary>
/// <param name="Aspect">The unqualified aspect descriptor (Name/Alias/Type/Category/Description).</param>
/// <param name="MediaKind">The media kind the aspect applies to (e.g. "Expression", "Audio").</param>
/// <param name="Origin">Where the aspect came from - see <see cref="UserAspectOrigin"/>.</param>
/// <param name="CreatedUtc">Timestamp the aspect was created, in UTC.</param>
/// <param name="Enabled">Whether the aspect is enabled.</param>
public sealed record UserAspectDefinition(
    ClassificationAspect Aspect,
    string MediaKind,
    UserAspectOrigin Origin,
    DateTimeOffset CreatedUtc,
    bool Enabled = true);
