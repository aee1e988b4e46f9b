/*
 * Immutable records holding audit entries with their chain check, a whole read's outcome, and diff
 * rows pairing left and right entries.
 */
using System.Text.Json;
using CalriLio.Abstractions;

namespace CalriLio.Sdk.Audit;

/// <summary>One audit entry with chain verification status.</summary>
public sealed record AuditEntryView(
    int Sequence,
    AppUseAuditEntry Entry,
    bool ChainOk,
    string Reason);

/// <summary>
/// Results for one read: the entry views, an overall chain flag and an optional break position.
/// </summary>
public sealed record AuditReadResult(
    IReadOnlyList<AuditEntryView> Entries,
    bool ChainOk,
    int? BrokenAt);

/// <summary>
/// Left or Right may be null, so a row can hold an entry found on only one side.
/// </summary>
public sealed record AuditDiffRow(
    AuditDiffKind Kind,
    AuditEntryView? Left,
    AuditEntryView? Right);
