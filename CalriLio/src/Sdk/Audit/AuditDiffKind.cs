using CalriLio.Abstractions;
using System.Text.Json;

namespace CalriLio.Sdk.Audit;

/// <summary>
/// How the receipts that two runs recorded for one audit-receipt id
/// (action call id) differ.
/// </summary>
public enum AuditDiffKind
{
    /// <summary>Both runs recorded an identical receipt for this call id.</summary>
    Unchanged,

    /// <summary>Only the newer run (B) recorded a receipt for this call id.</summary>
    Added,

    /// <summary>Only the older run (A) recorded a receipt — not present in B.</summary>
    Removed,

    /// <summary>Both runs recorded a receipt for this call id, but the receipts differ.</summary>
    Changed,
}
