/*
 * Immutable record pairing an identifier with display text for a toast action.
 */
namespace GalteVex.V2.Core.Notifications;

public sealed record ToastAction(
    string Id,
    string Label);
