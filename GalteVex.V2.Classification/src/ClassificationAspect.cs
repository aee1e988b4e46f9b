/*
 * Defines the fixed catalog of classification aspects a document can carry, and builds one schema
 * from that list. Each aspect has an id, a label, a kind, its allowed options and guidance text. A
 * stored classification holds one AspectValue per aspect, the detected PII entities, and rejected
 * suggestions. Each AspectValue carries its values as a list with a confidence. A value is listed
 * for review when it is unconfirmed and its confidence falls below a threshold, which is 0.6 by
 * default.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalteVex.V2.Classification;

public static class DefaultAspectCatalog
{
    /// <summary>
    /// Catalog version number; nothing here copies it onto DocumentClassification.SchemaVersion,
    /// which stays 0 unless the creator sets it.
    /// </summary>
    public const int SchemaVersion = 1;

    /// <summary>
    /// Ids are lowercase, but the DocumentClassification indexer compares ignoring case, so looking
    /// up "PII" finds the "pii" value.
    /// </summary>
    public const string Sensitivity = "sensitivity";
    public const string Pii = "pii";
    public const string Regulated = "regulated";
    public const string Type = "type";
    public const string Domain = "domain";
    public const string Dates = "dates";
    public const string Action = "action";
    public const string Reminder = "reminder";
    public const string Retention = "retention";
    public const string Vital = "vital";
    public const string Counterparty = "counterparty";

    /// <summary>
    /// Dates and Counterparty get empty option lists because their kinds (Dates, OpenText) take
    /// free values rather than picks from a list. Reminder is multi-select so several lead times,
    /// such as 30d and 7d, can apply at once.
    /// </summary>
    public static readonly IReadOnlyList<ClassificationAspect> Aspects = new ClassificationAspect[]
    {
        new(Sensitivity, "Sensitivity", AspectKind.SingleSelect, new[] { "Personal-Low", "Personal-Sensitive", "Critical-Irreplaceable" },
            "How sensitive/irreplaceable the document is."),
        new(Pii, "PII content", AspectKind.MultiSelect, new[]
        {
            "PERSON_NAME","EMAIL","PHONE","POSTAL_ADDRESS","DOB","NATIONAL_ID","PASSPORT_NO","DRIVER_LICENSE",
            "TAX_ID","BANK_ACCOUNT","CREDIT_CARD","MEDICAL_RECORD_NO","INSURANCE_POLICY_NO","VEHICLE_ID","IP_DEVICE_ID","BIOMETRIC","SIGNATURE","OTHER"
        }, "Which kinds of personal data the document contains."),
        new(Regulated, "Regulated / special category", AspectKind.MultiSelect, new[]
        {
            "NONE","GDPR_HEALTH","GDPR_RACIAL_ETHNIC","GDPR_POLITICAL","GDPR_RELIGIOUS","GDPR_TRADE_UNION",
            "GDPR_GENETIC","GDPR_BIOMETRIC_ID","GDPR_SEX_LIFE","PHI_HIPAA","PCI_FINANCIAL","CREDENTIAL_SECRET","CHILDREN_DATA"
        }, "Closed regulated lists. Do NOT infer special-category data from ordinary contact/payment data."),
        new(Type, "Document type", AspectKind.SingleSelect, new[]
        {
            "Identity","Financial","Agreement","Insurance","Medical","Property","Vehicle",
            "Correspondence","Permit-License-Cert","Education","Travel","Utility-Bill","Other"
        }, "The kind of document."),
        new(Domain, "Life domain", AspectKind.SingleSelect, new[]
        {
            "Finance-Tax","Health-Medical","Home-Property","Vehicle-Transport","Legal-Estate","Work-Career",
            "Education","Family","Insurance","Travel-Immigration","Personal-Identity","Utilities-Subscriptions"
        }, "The area of life the document belongs to (the navigation spine)."),
        new(Dates, "Key dates", AspectKind.Dates, Array.Empty<string>(),
            "Important dates in the document."),
        new(Action, "Action required", AspectKind.SingleSelect, new[]
        {"None","Pay","Renew","Sign-Return","Review","File-By-Deadline","Dispute-Respond"},
            "Whether the user must do something."),
        new(Reminder, "Reminder lead time", AspectKind.MultiSelect, new[] { "None", "90d", "30d", "7d", "1d" },
            "How far ahead of a due/expiry date to remind (consumed by the Reminder app)."),
        new(Retention, "Retention", AspectKind.SingleSelect, new[]
        {"Keep-Permanently","Asset-Lifetime","7yr-Tax","Until-Superseded","Until-Expiry","Transient"},
            "How long to keep the document (ISO 15489-style)."),
        new(Vital, "Vital record", AspectKind.SingleSelect, new[] { "Vital-Original", "Important-Copy", "Routine" },
            "Whether this is an irreplaceable original."),
        new(Counterparty, "Counterparty", AspectKind.OpenText, Array.Empty<string>(),
            "The organization or person the document is with (issuer/payer/insurer/landlord/employer/authority).")
    };

    /// <summary>
    /// Static initializers run in textual order, so Aspects above is already filled when this
    /// schema is built from it; moving this property above Aspects would hand the schema a null
    /// list.
    /// </summary>
    public static AspectSchema Schema { get; } = new AspectSchema(Aspects);
}

/// <summary>One aspect's value as stored on disk. Values are always a list (even single-select) so multi-select aspects like PII need no schema change.</summary>
public sealed record AspectValue(string AspectId, IReadOnlyList<string> Values, double Confidence)
{
    /// <summary>
    /// The comparison is strict: with the default 0.6, a confidence of exactly 0.6 does not need
    /// review, while 0.59 does.
    /// </summary>
    public bool NeedsReview(double threshold = 0.6) => Confidence < threshold;
    /// <summary>
    /// Either of these flags makes IsUserAsserted true whatever Source holds.
    /// </summary>
    public bool Confirmed { get; init; }
    public bool UserAdded { get; init; }

    /// <summary>Origin of the value; set explicitly by the detector / promotion path.</summary>
    public AspectValueSource Source { get; init; }

    /// <summary>True when the value should be treated as human-approved (user-confirmed, user-added, or detector-produced) rather than unreviewed inference.</summary>
    public bool IsUserAsserted => Source is AspectValueSource.UserConfirmed or AspectValueSource.UserAdded or AspectValueSource.DetectedPii || Confirmed || UserAdded;
}

/// <summary>A rejected suggestion (tombstone) so a noisy model doesn't keep re-proposing bad values.</summary>
public sealed record RejectedAspectValue(string AspectId, string Value, DateTimeOffset RejectedUtc);

/// <summary>The classification inferred for one document, with each aspect's confidence. Versioned by <see cref="SchemaVersion"/>.</summary>
public sealed record DocumentClassification(
    string DocumentId,
    string ModelKey,
    DateTimeOffset ClassifiedUtc,
    IReadOnlyList<AspectValue> Aspects,
    IReadOnlyList<PiiEntity> Pii)
{
    /// <summary>
    /// Defaults to 0 when the creating code does not set it.
    /// </summary>
    public int SchemaVersion { get; init; }
    public string? OriginApp { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a classification built without tombstones still enumerates as
    /// empty.
    /// </summary>
    public IReadOnlyList<RejectedAspectValue> Rejected { get; init; } = Array.Empty<RejectedAspectValue>();
    /// <summary>
    /// Returns the first matching aspect, so any later duplicate id is never reached, and returns
    /// null when no aspect matches.
    /// </summary>
    public AspectValue? this[string aspectId] => Aspects.FirstOrDefault(a => string.Equals(a.AspectId, aspectId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only Confirmed exempts a value, so a low-confidence UserAdded or DetectedPii value is still
    /// listed. For example, confidence 0.4 with Confirmed false is included, but the same value
    /// with Confirmed true is not. Aspect order is kept in the returned list.
    /// </summary>
    public IReadOnlyList<AspectValue> NeedingReview(double threshold = 0.6) =>
        Aspects.Where(a => !a.Confirmed && a.NeedsReview(threshold)).ToList();
}
