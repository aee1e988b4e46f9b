using System;
using System.Collections.Generic;

namespace GalteVex.V2.Classification;

/// <summary>
/// The user's own saved catalog of aspect definitions.
/// </summary>
public interface IUserAspectCatalogStore
{
    /// <summary>Every saved definition (all origins), for the enrollment UI.</summary>
    Task<IReadOnlyList<UserAspectDefinition>> ListAsync(CancellationToken ct = default);

    /// <summary>The live (enabled) user aspects applicable to a media kind, as
    /// flat <see cref="ClassificationAspect"/> rows.</summary>
    Task<IReadOnlyList<ClassificationAspect>> EnabledAspectsAsync(string mediaKind, CancellationToken ct = default);

    /// <summary>Create or update a definition.</summary>
    Task UpsertAsync(UserAspectDefinition definition, CancellationToken ct = default);

    /// <summary>Removes the definition for this aspect id and media kind.</summary>
    Task RemoveAsync(string aspectId, string mediaKind, CancellationToken ct = default);

    /// <summary>Aspect ids the user dismissed as a promotion candidate.</summary>
    Task<IReadOnlyList<string>> RejectedPromotionsAsync(CancellationToken ct = default);

    /// <summary>Dismiss a promotion candidate.</summary>
    Task RejectPromotionAsync(string aspectId, CancellationToken ct = default);

    /// <summary>Raised after any persisted change.</summary>
    event EventHandler? Changed;
}
