using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace GalteVex.V2.Capabilities;

/// <summary>
/// Documented parameter keys per suite event id, plus the text and JSON projections of an event.
/// </summary>
public static class SuiteEventParameters
{
    /// <summary>
    /// Order here is the order of lines in ProjectText. An unknown id yields an empty list, which
    /// makes ProjectText print every payload parameter.
    /// </summary>
    public static IReadOnlyList<SuiteEventParameter> For(string eventId) => eventId switch
    {
        SuiteEventIds.EmailReceived => new SuiteEventParameter[]
        {
            new("from", "From"),
            new("subject", "Subject"),
            new("preview", "Preview"),
            new("hasAttachments", "Has attachments"),
            new("accountId", "Account"),
            new("folderId", "Folder"),
            new("messageId", "Message id"),
        },
        SuiteEventIds.MessageReceived => new SuiteEventParameter[]
        {
            new("sender", "Sender"),
            new("text", "Message"),
            new("roomId", "Conversation"),
            new("messageId", "Message id"),
        },
        SuiteEventIds.DocumentCreated or SuiteEventIds.DocumentOpened => new SuiteEventParameter[]
        {
            new("title", "Title"),
            new("path", "File"),
        },
        SuiteEventIds.SocialMentionReceived => new SuiteEventParameter[]
        {
            new("sender", "From"),
            new("text", "Post"),
            new("accountId", "Account"),
            new("messageId", "Post id"),
        },
        _ => Array.Empty<SuiteEventParameter>(),
    };

    /// <summary>The parameter key carrying the suite file path for file-bearing events; null otherwise.</summary>
    public static string? FilePathParam(string eventId) => eventId switch
    {
        SuiteEventIds.DocumentCreated or SuiteEventIds.DocumentOpened => "path",
        _ => null,
    };

    /// <summary>The suite file path of an event (null when absent/empty).</summary>
    public static string? FilePath(SuiteEvent evt)
    {
        var key = FilePathParam(evt.EventId);
        // Both a missing key and an empty value give null, so callers test only for null.
        return key is null ? null : (evt.Param(key) is { Length: > 0 } p ? p : null);
    }

    /// <summary>
    /// Text projection: the title line plus the documented parameter lines (blank values and the
    /// file path skipped). Unknown event ids fall back to every parameter in the payload.
    /// </summary>
    public static string ProjectText(SuiteEvent evt)
    {
        var sb = new StringBuilder();
        if (!string.IsNullOrEmpty(evt.Title)) sb.AppendLine(evt.Title);
        var documented = For(evt.EventId);
        var fileKey = FilePathParam(evt.EventId);
        // For a document event the "path" row is dropped in either branch; for other ids fileKey
        // is null, so no key is filtered out.
        var rows = documented.Count > 0
            ? documented.Where(p => p.Key != fileKey).Select(p => (p.Label, evt.Param(p.Key))).ToArray()
            : evt.Parameters.Where(kv => kv.Key != fileKey).Select(kv => (kv.Key, kv.Value)).ToArray();
        foreach (var (label, value) in rows)
        {
            // Documented keys absent from the payload and whitespace-only values produce no line.
            // For example, an email with only "from" set gives just the title and "From: ..."
            // lines.
            if (string.IsNullOrWhiteSpace(value)) continue;
            sb.Append(label).Append(": ").AppendLine(value);
        }
        // TrimEnd removes the trailing newline, and an event with no title and no rows yields an
        // empty string.
        return sb.ToString().TrimEnd();
    }

    /// <summary>JSON object projection of the whole payload (eventId included).</summary>
    public static string ProjectJson(SuiteEvent evt)
    {
        // Values stay strings, so "hasAttachments" is serialized as a JSON string, not a boolean.
        var obj = new Dictionary<string, string?>(StringComparer.Ordinal) { ["eventId"] = evt.EventId };
        // A payload parameter named "eventId" overwrites the real event id in the JSON.
        foreach (var kv in evt.Parameters) obj[kv.Key] = kv.Value;
        return JsonSerializer.Serialize(obj);
    }
}
