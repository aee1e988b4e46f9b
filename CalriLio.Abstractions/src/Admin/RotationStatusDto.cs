namespace CalriLio.Abstractions.Admin;

/// <summary>
/// A peer's current standing in the signing-key-rotation workflow.
///
/// `Phase` is the current rotation phase. `Announcement` may be `null` when
/// there is no new-key announcement. `PeersMigrated`/`PeersTotal` report
/// migration progress as counted at `CountedAtUtc`.
/// </summary>
public sealed record RotationStatusDto(
    string Phase,
    RotationAnnouncementDto? Announcement,
    int PeersMigrated,
    int PeersTotal,
    DateTimeOffset CountedAtUtc);
