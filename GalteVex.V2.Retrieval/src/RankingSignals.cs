/*
 * Immutable ranking inputs for one item; every signal defaults to off, zero or unknown.
 */
namespace GalteVex.V2.Retrieval;

/// <summary>
/// A null AgeDays means the age is unknown, which is distinct from zero days.
/// </summary>
public readonly record struct RankingSignals(
    bool Pinned = false,
    bool InUserFolder = false,
    int ConfirmedAspectCount = 0,
    double? AgeDays = null);
