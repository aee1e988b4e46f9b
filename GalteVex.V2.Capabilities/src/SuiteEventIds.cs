using System.Collections.Generic;

namespace GalteVex.V2.Capabilities;

/// <summary>
/// Canonical suite event ids. The constants and <see cref="SuiteEventParameters"/> describe the
/// events the suite documents.
/// </summary>
public static class SuiteEventIds
{
    /// <summary>
    /// These strings are matched exactly and case-sensitively by the switch expressions, so
    /// "Email.Received" counts as unknown.
    /// </summary>
    public const string EmailReceived = "email.received";
    public const string MessageReceived = "message.received";
    public const string DocumentCreated = "document.created";
    public const string DocumentOpened = "document.opened";
    public const string SocialMentionReceived = "social.mention.received";

    /// <summary>
    /// Lists every id that DisplayName, DefaultSourceApp and SuiteEventParameters.For recognise;
    /// adding an id means adding a case to each.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        EmailReceived, MessageReceived, DocumentCreated, DocumentOpened, SocialMentionReceived,
    };

    /// <summary>Human title for a known event id (the id itself for unknown ids).</summary>
    public static string DisplayName(string eventId) => eventId switch
    {
        EmailReceived => "When a new email arrives",
        MessageReceived => "When a new chat message arrives",
        DocumentCreated => "When a document is created",
        DocumentOpened => "When a document is opened",
        SocialMentionReceived => "When someone mentions you on social media",
        _ => eventId,
    };

    /// <summary>Default publisher app for the known ids; null for unknown ids.</summary>
    public static string? DefaultSourceApp(string eventId) => eventId switch
    {
        EmailReceived => "ai-email-client",
        MessageReceived => "ai-messenger",
        DocumentCreated => "ai-notepad",
        DocumentOpened => "ai-pdf-reader",
        SocialMentionReceived => "ai-social-media",
        _ => null,
    };
}
